using System;

namespace SyreRix.Core.Orders.Shared {
    public static class DistanceUtil {
        private static double MIN_LAT = Deg2Rad(-90d);
        private static double MAX_LAT = Deg2Rad(90d);
        private static double MIN_LON = Deg2Rad(-180d);
        private static double MAX_LON = Deg2Rad(180d);
        private const double earthRadiusKm = 6371.01;

        /// <summary>
        /// Narrows to double, delegates to the double overload, then narrows the result back to
        /// float.
        /// </summary>
        public static float Distance (float lat1, float lon1, float lat2, float lon2, DistanceUnit unit = DistanceUnit.Kilometers) {
            return Convert.ToSingle (Distance (Convert.ToDouble(lat1), Convert.ToDouble (lon1), Convert.ToDouble (lat2), Convert.ToDouble (lon2), unit));
        }

        public static double Distance (double lat1, double lon1, double lat2, double lon2, DistanceUnit unit = DistanceUnit.Kilometers) {
            double theta = lon1 - lon2;
            // Spherical law of cosines. This value is the cosine of the central angle between the
            // points.
            double distance = Math.Sin (Deg2Rad (lat1)) * Math.Sin (Deg2Rad (lat2)) + Math.Cos (Deg2Rad (lat1)) * Math.Cos (Deg2Rad (lat2)) * Math.Cos (Deg2Rad (theta));
            distance = Math.Acos (distance);
            distance = Rad2Deg (distance);
            // Converts degrees of arc to statute miles: 60 nautical miles per degree times 1.1515.
            // For example, 1° gives 69.09 mi, which is 111.19 km.
            distance = distance * 60 * 1.1515;

            // Any other unit leaves the result in miles.
            if (unit == DistanceUnit.Kilometers) {
                distance = distance * 1.609344;
            }
            return (double.IsNaN(distance)) ? 0 : distance;
        }

        private static double Deg2Rad (double deg) {
            return (Math.PI / 180.0 * deg);
        }

        private static double Rad2Deg (double rad) {
            return (rad * (180.0 / System.Math.PI));
        }

        public enum Direction {
            N = 0,
            S = 4,
            E = 6,
            W = 2,
            NE = 7,
            NW = 1,
            SE = 5,
            SW = 3,
            NA = -1,
        }

        public static Direction GetDirection(float lat1, float lon1, float lat2, float lon2) {
            // Uses raw degree differences, with latitude as y and longitude as x. The angle is
            // turned so that north is sector 0 (counted anticlockwise, as the enum is) and split
            // into 45° sectors. Convert.ToInt32 rounds to nearest, with ties to even, and % 8
            // folds the sectors past 7 back. NA is never returned.
            return (Direction) (Convert.ToInt32 (((Math.Atan2 (lat2 - lat1, lon2 - lon1) + Math.PI * 1.5) / (Math.PI / 4.0))) % 8);
        }

        /// <summary>
        /// Returns the four tangent points used in calculating a rectangular bounding box centered on
        /// the given latitude and longitude with sides measuring 2*<paramref name="distance"/>
        /// This uses a simple spherical approximation of the earth and so will not be exact but
        /// should prove to be accurate enough for most cases while requiring less computation that
        /// a true bounding box.
        /// </summary>
        /// <returns>A tuple containing (lattitude min, longitude min, lattitude max, longitude max)</returns>
        public static Tuple<double, double, double, double> BoundingCoordinates (float lat, float lon, double distance) {
            // Zero is accepted and yields a box that collapses to the point.
            if (distance < 0) {
                throw new Exception ("Distance cannot be less than 0");
            }

            // Distance is in kilometres. For example, 100 km / 6371.01 gives 0.0157 rad, which is
            // about 0.90° of latitude.
            var radDist = distance / earthRadiusKm;
            var radLat = Deg2Rad (lat);
            var radLon = Deg2Rad (lon);
            var minLat = radLat - radDist;
            var maxLat = radLat + radDist;

            double minLon, maxLon;
            if (minLat > MIN_LAT && maxLat < MAX_LAT) {
                // The longitude half-width widens as cos(lat) shrinks. At 60° it is about twice
                // radDist.
                var deltaLon = Math.Asin (Math.Sin (radDist) / Math.Cos (radLat));
                minLon = radLon - deltaLon;
                if (minLon < MIN_LON) {
                    // After wrapping, minLon > maxLon means the box crosses the 180° meridian.
                    minLon += 2d * Math.PI;
                }
                maxLon = radLon + deltaLon;
                if (maxLon > MAX_LON) {
                    maxLon -= 2d * Math.PI;
                }
            } else { // a pole is within the distance
                // Latitude is clamped to the pole and the whole longitude range is covered.
                minLat = Math.Max (minLat, MIN_LAT);
                maxLat = Math.Min (maxLat, MAX_LAT);
                minLon = MIN_LON;
                maxLon = MAX_LON;
            }

            return Tuple.Create (Rad2Deg (minLat), Rad2Deg (minLon), Rad2Deg (maxLat), Rad2Deg (maxLon));
        }
    }
}
