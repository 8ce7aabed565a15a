using System.Linq;

namespace SyreRix.Core.Orders.Shared
{
    public class AddressViewModel
    {
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public float Lat { get; set; }
        public float Lng { get; set; }
        /// <summary>
        /// An address with no place on the map.
        /// </summary>
        public bool OffGrid { get; set; }

        /// <summary>
        /// One line, blank parts left out, e.g. "100 Main St, Dallas, TX 75201".
        /// </summary>
        public string ToAddressString()
        {
            return Join(", ", AddressLine1, City, Join(" ", State, ZipCode));
        }

        /// <summary>
        /// Every address line, then city, state and zip, one per line.
        /// </summary>
        public string Formatted()
        {
            return Join("\n", AddressLine1, AddressLine2, AddressLine3, Join(", ", City, Join(" ", State, ZipCode)));
        }

        static string Join(string separator, params string[] parts)
        {
            return string.Join(separator, parts.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }
}
