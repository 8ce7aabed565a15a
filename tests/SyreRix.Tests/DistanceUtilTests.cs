/*
 * Checks DistanceUtil's great-circle distance in kilometres and miles, the compass direction from
 * one point to another, and the latitude and longitude box around a point, including boxes that
 * cross the 180° meridian or reach a pole.
 */
using System;
using SyreRix.Core.Orders.Shared;
using Xunit;

namespace SyreRix.Tests
{
    public class DistanceUtilTests
    {
        [Fact]
        public void Distance_OneDegreeAndSamePoint()
        {
            // 111.18958 km is 69.09 miles times 1.609344, so both units agree on one degree of
            // longitude at the equator.
            Assert.Equal(111.18958, DistanceUtil.Distance(0d, 0d, 0d, 1d), 4);
            Assert.Equal(69.09, DistanceUtil.Distance(0d, 0d, 0d, 1d, DistanceUnit.Miles), 4);
            // The float overload matches only to two decimals.
            Assert.Equal(111.18958f, DistanceUtil.Distance(0f, 0f, 0f, 1f), 2);
            Assert.Equal(0, DistanceUtil.Distance(45.5, -122.6, 45.5, -122.6));
        }

        [Theory]
        [InlineData(1, 0, DistanceUtil.Direction.N)]
        [InlineData(0, 1, DistanceUtil.Direction.E)]
        [InlineData(-1, 0, DistanceUtil.Direction.S)]
        [InlineData(0, -1, DistanceUtil.Direction.W)]
        [InlineData(1, 1, DistanceUtil.Direction.NE)]
        [InlineData(-1, -1, DistanceUtil.Direction.SW)]
        public void GetDirection_FromOrigin(float lat, float lon, DistanceUtil.Direction expected)
        {
            // Direction runs from the first point to the second, so going from (0,0) to (1,1) is
            // NE.
            Assert.Equal(expected, DistanceUtil.GetDirection(0, 0, lat, lon));
        }

        [Fact]
        public void BoundingCoordinates()
        {
            // The tuple order is min latitude, min longitude, max latitude, max longitude;
            // 0.89932° equals 100 km over a 6371 km radius, converted from radians to degrees.
            var box = DistanceUtil.BoundingCoordinates(0, 0, 100);
            Assert.Equal(-0.89932, box.Item1, 4);
            Assert.Equal(-0.89932, box.Item2, 4);
            Assert.Equal(0.89932, box.Item3, 4);
            Assert.Equal(0.89932, box.Item4, 4);

            // Zero collapses to the point.
            Assert.Equal(Tuple.Create(10d, 20d, 10d, 20d), DistanceUtil.BoundingCoordinates(10, 20, 0));

            // Across the 180° meridian the minimum longitude exceeds the maximum.
            var wrapped = DistanceUtil.BoundingCoordinates(0, 179.5f, 100);
            // 179.5 − 0.89932 gives the minimum 178.60068, while 179.5 + 0.89932 = 180.39932
            // passes 180 and wraps to -179.60068.
            Assert.Equal(178.60068, wrapped.Item2, 4);
            Assert.Equal(-179.60068, wrapped.Item4, 4);

            // A pole within the distance covers every longitude.
            var polar = DistanceUtil.BoundingCoordinates(89.5f, 0, 100);
            // 89.5 + 0.89932 passes 90, so the maximum latitude is clamped to 90 and the longitude
            // spans -180 to 180.
            Assert.Equal(Tuple.Create(88.60068, -180d, 90d, 180d), Tuple.Create(Math.Round(polar.Item1, 5), polar.Item2, polar.Item3, polar.Item4));

            Assert.Equal("Distance cannot be less than 0", Assert.Throws<Exception>(() => DistanceUtil.BoundingCoordinates(0, 0, -1)).Message);
        }
    }
}
