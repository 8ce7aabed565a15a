using SyreRix.Core.Orders.Shared;
using SharedKernel.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.Forms
{
    public static class OpenExternalApp
    {
        /// <summary>
        /// address is URL-encoded into the query, so characters such as '#' and '&' stay part of it.
        /// </summary>
        public static async Task LaunchMap(string address)
        {
            // On any platform other than iOS or Android the request stays empty and new Uri
            // throws.
            string request = "";

            switch (Device.RuntimePlatform)
            {
                // Using maps app switch for iOS and Android
                case Device.iOS:
                    // Escaped so the query stays a valid URI.
                    request = $"http://maps.apple.com/maps?q={Uri.EscapeDataString(address)}";
                    break;
                case Device.Android:
                    // The 0,0 coordinates are ignored when a q query is present; the map app
                    // searches for the address.
                    request = $"geo:0,0?q={Uri.EscapeDataString(address)}";
                    break;
            }

            await Device.InvokeOnMainThreadAsync(async () => {
                await Launcher.OpenAsync(new Uri(request));
            });
        }

        public static async Task LaunchTrimbleMapsInBrowser(SitemapLink link, double lat, double lng)
        {
            // Fragment form is zoom/lat/lng, e.g. "#11/45.5/-122.6" opens at zoom 11, whatever the
            // device's decimal separator.
            var request = FormattableString.Invariant($"{link.Href}#11/{lat}/{lng}");

            await Device.InvokeOnMainThreadAsync(async () => {
                await Launcher.OpenAsync(new Uri(request));
            });
        }

        public static async Task LaunchMap(this AddressViewModel address)
        {
            await LaunchMap(address.ToAddressString());
        }

        public static async Task LaunchTrimbleMaps(this AddressViewModel address, SitemapLink link)
        {
            await LaunchTrimbleMapsInBrowser(link, address.Lat, address.Lng);
        }
    }
}
