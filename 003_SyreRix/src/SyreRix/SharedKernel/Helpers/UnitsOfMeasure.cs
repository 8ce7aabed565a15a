/*
 * Lists distance, weight and dimension units, each numbered from 1, so a zero value from a default
 * or missing field matches no member.
 */
namespace SyreRix.SharedKernel.Helpers
{
    public enum DistanceUnitOfMeasure
    {
        Miles = 1,
        Kilometers = 2,
        NauticalMiles = 3,
    }

    public enum WeightUnitOfMeasure
    {
        Pounds = 1,
        Kilograms = 2,
        ShortTon = 3,
        Tonne = 4,
    }

    public enum DimensionUnitOfMeasure
    {
        Inches = 1,
        Feet = 2,
        Yards = 3,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
        Miles = 8,
    }
}
