/*
 * Checks the conversion helpers against known values. Distances start in kilometres, weights in
 * kilograms and dimensions in metres, and each is converted to a display unit or back again. The
 * tests also check that an unknown unit code throws, and that the distance symbol lookup gives the
 * same result whether it gets the enum or its integer value.
 */
using System;
using SyreRix.SharedKernel.Helpers;
using Xunit;

namespace SyreRix.Tests
{
    public class UnitConversionTests
    {
        [Fact]
        public void ConversionHelper_RoundsToDisplayUnits()
        {
            // 100 km is 62.137 miles and 53.996 nautical miles, so the expected values 62 and 54
            // show that distances are rounded to whole units.
            Assert.Equal(62m, ConversionHelper.RoundDistanceToUnit(100, (int)DistanceUnitOfMeasure.Miles));
            Assert.Equal(100m, ConversionHelper.RoundDistanceToUnit(100, (int)DistanceUnitOfMeasure.Kilometers));
            Assert.Equal(54m, ConversionHelper.RoundDistanceToUnit(100, (int)DistanceUnitOfMeasure.NauticalMiles));

            Assert.Equal(2205, ConversionHelper.RoundWeightToUnit(1000, (int)WeightUnitOfMeasure.Pounds));
            Assert.Equal(1000, ConversionHelper.RoundWeightToUnit(1000, (int)WeightUnitOfMeasure.Kilograms));
            // 1000 kg is 1.102 short tons and 400 kg is 0.4 tonne, so weights are rounded to whole
            // numbers too.
            Assert.Equal(1, ConversionHelper.RoundWeightToUnit(1000, (int)WeightUnitOfMeasure.ShortTon));
            Assert.Equal(0, ConversionHelper.RoundWeightToUnit(400, (int)WeightUnitOfMeasure.Tonne));
            // The FromUnit methods convert back to kilograms: 10 lb is 4.53592 kg, compared to
            // five decimal places.
            Assert.Equal(4.53592, ConversionHelper.RoundWeightFromUnit(10, (int)WeightUnitOfMeasure.Pounds), 5);
            Assert.Equal(2000, ConversionHelper.RoundWeightFromUnit(2, (int)WeightUnitOfMeasure.Tonne), 5);

            // Dimensions keep two decimal places: 1 m is 39.3701 in, which gives 39.37. In
            // kilometres, 1 m is 0.001, which rounds to 0.
            Assert.Equal(39.37, ConversionHelper.RoundDimensionToUnit(1, (int)DimensionUnitOfMeasure.Inches));
            Assert.Equal(3.28, ConversionHelper.RoundDimensionToUnit(1, (int)DimensionUnitOfMeasure.Feet));
            Assert.Equal(1.09, ConversionHelper.RoundDimensionToUnit(1, (int)DimensionUnitOfMeasure.Yards));
            Assert.Equal(100, ConversionHelper.RoundDimensionToUnit(1, (int)DimensionUnitOfMeasure.Centimeters));
            Assert.Equal(0, ConversionHelper.RoundDimensionToUnit(1, (int)DimensionUnitOfMeasure.Kilometers));
            Assert.Equal(0.3048, ConversionHelper.RoundDimensionFromUnit(12, (int)DimensionUnitOfMeasure.Inches), 5);
            Assert.Equal(1609.34, ConversionHelper.RoundDimensionFromUnit(1, (int)DimensionUnitOfMeasure.Miles), 5);
            Assert.Equal(2.5, ConversionHelper.RoundDimensionFromUnit(2.5f, (int)DimensionUnitOfMeasure.Meters), 5);
        }

        [Fact]
        public void ConversionHelper_UnknownUnitThrows()
        {
            // Assert.Throws needs exactly System.Exception, not a subclass. The message text is
            // checked only for the ToUnit methods.
            Assert.Equal("Invalid Distance Unit of Measure", Assert.Throws<Exception>(() => ConversionHelper.RoundDistanceToUnit(1, 99)).Message);
            Assert.Equal("Invalid Weight Unit of Measure", Assert.Throws<Exception>(() => ConversionHelper.RoundWeightToUnit(1, 99)).Message);
            Assert.Throws<Exception>(() => ConversionHelper.RoundWeightFromUnit(1, 99));
            Assert.Equal("Invalid Dimension Unit of Measure", Assert.Throws<Exception>(() => ConversionHelper.RoundDimensionToUnit(1, 99)).Message);
            Assert.Throws<Exception>(() => ConversionHelper.RoundDimensionFromUnit(1, 99));
        }

        /// <summary>
        /// Unlike the Round helpers, ConvertDistance is compared unrounded to six decimal places.
        /// </summary>
        [Theory]
        [InlineData(DistanceUnitOfMeasure.Miles, "mi", 62.1371192)]
        [InlineData(DistanceUnitOfMeasure.Kilometers, "km", 100)]
        [InlineData(DistanceUnitOfMeasure.NauticalMiles, "nmi", 53.9956804)]
        public void UnitOfMeasureHelper_Distance(DistanceUnitOfMeasure unit, string symbol, double converted)
        {
            Assert.Equal(symbol, UnitOfMeasureHelper.DistanceSymbol(unit));
            Assert.Equal(symbol, UnitOfMeasureHelper.DistanceSymbol((int)unit));
            Assert.Equal(converted, UnitOfMeasureHelper.ConvertDistance(100, unit), 6);
        }
    }
}
