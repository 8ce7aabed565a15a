/*
 * Maps this helper's own two-value unit enum onto DistanceUnit and passes the coordinates to
 * DistanceUtil unchanged.
 */
using SyreRix.Core.Orders.Shared;

namespace SyreRix.SharedKernel.Helpers.DistanceCalculation
{
    public enum GeoCodeCalcMeasurement
    {
        Miles,
        Kilometers,
    }

    /// <summary>
    /// Great-circle distance between two coordinates, worked out by DistanceUtil.
    /// </summary>
    public static class GeoCodeCalc
    {
        public static double CalcDistance(double lat1, double lng1, double lat2, double lng2, GeoCodeCalcMeasurement measurement)
        {
            // Any value other than Miles, including an undefined integer cast to the enum, selects
            // Kilometers.
            return DistanceUtil.Distance(lat1, lng1, lat2, lng2,
                measurement == GeoCodeCalcMeasurement.Miles ? DistanceUnit.Miles : DistanceUnit.Kilometers);
        }
    }
}
