/*
 * Holds plain data for screens: money amounts with a formatted display, a flag with its options, a
 * named place whose address gives coordinates and a label, and a contact with phone numbers and
 * links. Several classes have no members.
 */
using System.Collections.Generic;
using System.Globalization;
using SyreRix.Core.Orders.Shared;

namespace SharedKernel.ViewModels
{
    public class CurrencyAmountViewModel
    {
        public CurrencyAmountViewModel()
        {
        }

        public CurrencyAmountViewModel(decimal amount, string currency)
        {
            Amount = amount;
            Currency = currency;
        }

        public decimal Amount { get; set; }
        /// <summary>
        /// A null or empty Currency leaves a trailing space that Display's Trim removes, so 5 with
        /// no currency shows as "5.00".
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Two decimals with thousands separators, then the currency, e.g. "1,250.50 USD".
        /// </summary>
        public string Display => $"{Amount.ToString("N2", CultureInfo.InvariantCulture)} {Currency}".Trim();
    }

    /// <summary>
    /// A yes/no question with the answers the server offers for it, e.g. whether the driver is late
    /// and the reasons late.
    /// </summary>
    public class FlagViewModel
    {
        public bool Flag { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a flag with no options can be enumerated
        /// without a check.
        /// </summary>
        public IList<IDNameViewModel> Options { get; set; } = new List<IDNameViewModel>();
    }

    public class AtLocationViewModel
    {
        public string Name { get; set; }
        /// <summary>
        /// Created up front so GetLatLng can read Address.Lat and Address.Lng without a null check,
        /// unless a caller sets Address to null.
        /// </summary>
        public AddressViewModel Address { get; set; } = new AddressViewModel();

        public LatLngViewModel GetLatLng()
        {
            return new LatLngViewModel(Address.Lat, Address.Lng);
        }

        public string GetLabel()
        {
            return Name;
        }
    }

    public class AtLocationTypesViewModel
    {
    }

    public class CustomerContact
    {
        public string Name { get; set; }
        public CustomerContactPhoneNumbersValue Phone { get; set; }
        /// <summary>
        /// Links starts empty, while Phone has no default and stays null until set.
        /// </summary>
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
    }

    public class CustomerPhoneNumbersValue
    {
    }

    public class CustomerContactPhoneNumbersValue
    {
        public string PhoneNumber { get; set; }
        public string PhoneExt { get; set; }
        public string CellPhone1 { get; set; }
    }

    public class HoursOfOperationViewModel
    {
    }

    public class ManifestAssets
    {
    }

    public class CurrentMovement
    {
    }
}
