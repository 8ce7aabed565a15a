/*
 * Names the unit in which GeoCodeCalc asks DistanceUtil for a distance.
 */
namespace SyreRix.Core.Orders.Shared
{
    public enum DistanceUnit
    {
        Miles,
        Kilometers,
    }
}
