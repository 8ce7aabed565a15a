using System;
using SyreRix.SharedKernel.Contracts;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Helpers
{
    /// <summary>
    /// Converts between stored metric values and display units. Every method throws on a unit code
    /// outside its enum.
    /// </summary>
    public static class ConversionHelper
    {
        /// <summary>
        /// Rounds the specified value to 0 decimal places
        /// </summary>
        /// <param name="value">The value to round.</param>
        /// <returns></returns>
        public static int RoundToInteger(float value)
        {
            // Math.Round rounds halves to even by default: 2.5 gives 2 and 3.5 gives 4. Results
            // outside the int range do not convert meaningfully.
            return (int) Math.Round(value, 0);
        }

        public static int RoundToInteger(double value)
        {
            return (int) Math.Round(value, 0);
        }

        /// <summary>
        /// Converts the specified meter value to the unit specified
        /// </summary>
        /// <param name="value">The value in meters</param>
        /// <param name="distanceUoM">The unit of measure to convert to</param>
        /// <returns></returns>
        public static decimal RoundDistanceToUnit(float value, int distanceUoM)
        {
            // The int is cast without validation, so any unknown code reaches default and throws.
            // Example: 100 gives 62 for Miles and 54 for NauticalMiles.
            switch ((DistanceUnitOfMeasure) distanceUoM)
            {
                case DistanceUnitOfMeasure.Miles:
                    return RoundToInteger(value * 0.621371192);
                case DistanceUnitOfMeasure.Kilometers:
                    return RoundToInteger(value);
                case DistanceUnitOfMeasure.NauticalMiles:
                    return RoundToInteger(value * 0.539956804);
                default:
                    throw new Exception("Invalid Distance Unit of Measure");
            }
        }

        /// <summary>
        /// Converts the specified kilogram value to the unit specified
        /// </summary>
        /// <param name="value">The value in kilograms</param>
        /// <param name="weightUoM">The unit of measure to convert to</param>
        /// <returns></returns>
        public static double RoundWeightToUnit(float value, int weightUoM)
        {
            // Results are rounded to whole units. Examples: 1000 gives 2205 lbs and 1 tonne, while
            // 400 gives 0 tonne.
            switch ((WeightUnitOfMeasure) weightUoM)
            {
                case WeightUnitOfMeasure.Pounds:
                    return RoundToInteger(value * 2.204627);
                case WeightUnitOfMeasure.Kilograms:
                    return RoundToInteger(value);
                case WeightUnitOfMeasure.ShortTon:
                    return RoundToInteger(value * 0.00110231131);
                case WeightUnitOfMeasure.Tonne:
                    return RoundToInteger(value * 0.001);
                default:
                    throw new Exception("Invalid Weight Unit of Measure");
            }
        }
        /// <summary>Converts the specified unit to kilogram value</summary>
        /// <param name="value">value in unit specified</param>
        /// <param name="weightUoM">The unit of measure to convert to</param>
        /// <returns></returns>
        public static double RoundWeightFromUnit(float value, int weightUoM)
        {
            // Results are not rounded. Example: 10 lbs gives 4.53592 and 2 tonne gives 2000.
            switch ((WeightUnitOfMeasure) weightUoM)
            {
                case WeightUnitOfMeasure.Pounds:
                    return value * 0.453592;
                case WeightUnitOfMeasure.Kilograms:
                    return value;
                case WeightUnitOfMeasure.ShortTon:
                    return value * 907.185;
                case WeightUnitOfMeasure.Tonne:
                    return value * 1000;
                default:
                    throw new Exception("Invalid Weight Unit of Measure");
            }
        }

        /// <summary>
        /// Converts the specified meter value to the unit specified
        /// </summary>
        /// <param name="value">value in meters</param>
        /// <param name="dimUoM">The unit of measure to convert to</param>
        /// <returns></returns>
        public static double RoundDimensionToUnit(float value, int dimUoM)
        {
            // Results are rounded to 2 decimals. Example: 1 gives 39.37 in, 3.28 ft, 1.09 yd and 100 cm.
            switch ((DimensionUnitOfMeasure) dimUoM)
            {
                case DimensionUnitOfMeasure.Inches:
                    return Math.Round(value * 39.3701, 2);
                case DimensionUnitOfMeasure.Feet:
                    var num = value / 0.3048;
                    return Math.Round(num, 2);
                case DimensionUnitOfMeasure.Yards:
                    return Math.Round(value * 1.09361, 2);
                case DimensionUnitOfMeasure.Millimeters:
                    return Math.Round(value * 1000, 2);
                case DimensionUnitOfMeasure.Centimeters:
                    return Math.Round(value * 100, 2);
                case DimensionUnitOfMeasure.Meters:
                    return Math.Round(value, 2);
                case DimensionUnitOfMeasure.Kilometers:
                    return Math.Round(value * 0.001, 2);
                case DimensionUnitOfMeasure.Miles:
                    return Math.Round(value * 0.000621371, 2);
                default:
                    throw new Exception("Invalid Dimension Unit of Measure");
            }
        }

        /// <summary>
        /// Converts the specified unit of measure to meters value
        /// </summary>
        /// <param name="value">value in unit specified</param>
        /// <param name="dimUoM">The uni to convert to</param>
        /// <returns></returns>
        public static double RoundDimensionFromUnit(float value, int dimUoM)
        {
            // Results are not rounded. Example: 12 in gives 0.3048 and 1 mi gives 1609.34.
            switch ((DimensionUnitOfMeasure) dimUoM)
            {
                case DimensionUnitOfMeasure.Inches:
                    return value * 0.0254;
                case DimensionUnitOfMeasure.Feet:
                    return value * 0.3048;
                case DimensionUnitOfMeasure.Yards:
                    return value * 0.9144;
                case DimensionUnitOfMeasure.Millimeters:
                    return value * 0.001;
                case DimensionUnitOfMeasure.Centimeters:
                    return value * 0.01;
                case DimensionUnitOfMeasure.Meters:
                    return value;
                case DimensionUnitOfMeasure.Kilometers:
                    return value * 1000;
                case DimensionUnitOfMeasure.Miles:
                    return value * 1609.34;
                default:
                    throw new Exception("Invalid Dimension Unit of Measure");
            }
        }
    }
}
