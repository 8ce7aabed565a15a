/*
 * Converts distances between units and maps distance, weight and dimension units to their display
 * symbols. Each int overload only casts to the enum and delegates, so an integer matching no
 * member reaches the default case and throws ArgumentOutOfRangeException. Unlike ConversionHelper,
 * ConvertDistance returns the unrounded product.
 */
using System;

namespace SyreRix.SharedKernel.Helpers
{
    public static class UnitOfMeasureHelper
    {
        /// <summary>
        /// Converts the specified value to the specified unit of measure
        /// </summary>
        /// <param name="value">The value in meters</param>
        /// <param name="unit"></param>
        /// <returns></returns>
        public static double ConvertDistance(double value, DistanceUnitOfMeasure unit)
        {
            // Kilometers passes the value through unchanged, so both factors are per kilometre: 10
            // gives 6.21371192 miles and 5.39956804 nautical miles.
            switch (unit)
            {
                case DistanceUnitOfMeasure.Miles:
                    return value * 0.621371192;
                case DistanceUnitOfMeasure.Kilometers:
                    return value;
                case DistanceUnitOfMeasure.NauticalMiles:
                    return value * 0.539956804;
                default:
                    // Any other value, including an undefined one cast from an int, throws with
                    // the offending unit as the actual value.
                    throw new ArgumentOutOfRangeException(nameof(unit), unit, null);
            }
        }

        public static string DistanceSymbol(int distanceUoM)
        {
            // The cast does not validate, so an integer with no matching member only fails in the
            // switch of the enum overload.
            return DistanceSymbol((DistanceUnitOfMeasure) distanceUoM);
        }

        public static string DistanceSymbol(DistanceUnitOfMeasure distanceUoM)
        {
            switch (distanceUoM)
            {
                case DistanceUnitOfMeasure.Miles:
                    return "mi";
                case DistanceUnitOfMeasure.Kilometers:
                    return "km";
                case DistanceUnitOfMeasure.NauticalMiles:
                    return "nmi";
                default:
                    throw new ArgumentOutOfRangeException(nameof(distanceUoM), distanceUoM, null);
            }
        }

        public static string WeightSymbol(int weightUoM)
        {
            // As with distance, an invalid integer surfaces as ArgumentOutOfRangeException from
            // the enum overload, not from this cast.
            return WeightSymbol((WeightUnitOfMeasure) weightUoM);
        }

        public static string WeightSymbol(WeightUnitOfMeasure weightUoM)
        {
            switch (weightUoM)
            {
                case WeightUnitOfMeasure.Pounds:
                    return "lbs";
                case WeightUnitOfMeasure.Kilograms:
                    return "kg";
                case WeightUnitOfMeasure.ShortTon:
                    return "ton";
                case WeightUnitOfMeasure.Tonne:
                    return "tonne";
                default:
                    throw new ArgumentOutOfRangeException(nameof(weightUoM), weightUoM, null);
            }
        }

        public static string DimensionSymbol(int dimUoM)
        {
            // Same cast-then-delegate pattern; rejection happens only in the enum overload's
            // default case.
            return DimensionSymbol((DimensionUnitOfMeasure) dimUoM);
        }

        public static string DimensionSymbol(DimensionUnitOfMeasure dimUoM)
        {
            switch (dimUoM)
            {
                case DimensionUnitOfMeasure.Inches:
                    return "in";
                case DimensionUnitOfMeasure.Feet:
                    return "ft";
                case DimensionUnitOfMeasure.Yards:
                    return "yd";
                case DimensionUnitOfMeasure.Millimeters:
                    return "mm";
                case DimensionUnitOfMeasure.Centimeters:
                    return "cm";
                case DimensionUnitOfMeasure.Meters:
                    return "m";
                case DimensionUnitOfMeasure.Kilometers:
                    // Kilometers and Miles return the same symbols DistanceSymbol gives those
                    // units, so the two lists agree only while both are changed together.
                    return "km";
                case DimensionUnitOfMeasure.Miles:
                    return "mi";
                default:
                    throw new ArgumentOutOfRangeException(nameof(dimUoM), dimUoM, null);
            }
        }
    }
}
