/*
 * Request body for a position send. The coordinate constructor builds Location with a fixed TypeID
 * and the given latitude and longitude, and sets PositionDateTime; EntityID stays 0 and
 * AccountTokens stays null, while DataSource and Event keep their initialiser values in both
 * constructors.
 */
using System;
using SharedKernel.GlobalModels;

namespace SyreRix.SharedKernel.Services
{
    public class PositionUpdateCommand
    {
        public int DataSource { get; set; } = 1984;
        public int Event { get; set; } = 691;
        public DateTime PositionDateTime { get; set; }
        public LocationValuesCommand Location { get; set; }
        public AccountCommandModel[] AccountTokens { get; set; }

        public class LocationValuesCommand
        {
            public int TypeID { get; set; }
            public int EntityID { get; set; }
            public GeoCodeAddress Address { get; set; }
        }

        public class GeoCodeAddress
        {
            public double Lat { get; set; }
            public double Lng { get; set; }
        }

        /// <summary>
        /// Leaves Location and AccountTokens null and PositionDateTime at its default, keeping only
        /// the DataSource and Event initialisers.
        /// </summary>
        public PositionUpdateCommand()
        {
        }

        public PositionUpdateCommand(double lat, double lng, DateTime time)
        {
            Location = new LocationValuesCommand
            {
                TypeID = 2290,
                Address = new GeoCodeAddress
                {
                    Lat = lat,
                    Lng = lng
                }
            };
            PositionDateTime = time;
        }
    }
}
