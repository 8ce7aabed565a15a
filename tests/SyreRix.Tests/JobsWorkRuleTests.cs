/*
 * Checks the pure rules behind the manifest screens without going through navigation. It builds
 * list item models directly, calls the profile's private status helpers by reflection, and opens
 * the pay summary page against edited server state. That page fills its totals from the two
 * sitemap links it is given.
 */
using System;
using System.Reflection;
using SyreRix.Core.Orders.Shared;
using ManifestPaySummary = SyreRix.Forms.Manifests.ManifestPaySummary;
using ManifestProfile = SyreRix.Forms.Manifests.ManifestProfile;
using SharedKernel.ViewModels;
using Xamarin.Forms;
using Xunit;
using static SyreRix.Forms.Manifests.ManifestListItemModels;

namespace SyreRix.Tests
{
    /// <summary>Rules of the manifest screens: list item strings, stop status icons, pay summary totals.</summary>
    public class JobsWorkRuleTests
    {
        [Fact]
        public void ManifestListItem_Strings()
        {
            var chicago = new TimeZoneViewModel(1, "Central", "CST", "America/Chicago");
            // The expected pickup time is six hours earlier than this value, which is Central
            // Standard Time's offset from UTC in January: 18:30:05 becomes 12:30:05 CST.
            var scheduled = new DateTime(2024, 1, 15, 18, 30, 5);
            var item = new Manifest
            {
                Status = new IDNameViewModel(2320, "Dispatched"),
                OrderNumbers = new[] { 70001, 70009 },
                Timezone = chicago,
                FirstPickup = new StopViewModel { City = "Dallas", State = "TX", ScheduledDateTime = scheduled },
                ManifestRate = new ManifestRateViewModel { PayAmount = new CurrencyAmountViewModel(1125m, "USD") },
            };
            Assert.Equal("70001, 70009", item.OrderNumbersString);
            Assert.Equal("Dallas, TX - 01/15/2024 12:30:05 CST", item.FirstPickupString);
            Assert.Equal("1,125.00 USD ESTIMATE", item.PayString);

            // Arrived: the arrival time replaces the schedule; posted pay is PAID; status 2322 is cancelled.
            item.FirstPickup.ArriveDateTime = scheduled.AddHours(1);
            // Posting the rate changes only the pay suffix, from ESTIMATE to PAID; the amount
            // format stays the same.
            item.ManifestRate.IsPosted = true;
            item.Status = new IDNameViewModel(2322, "Cancelled");
            Assert.Equal("Dallas, TX - 01/15/2024 13:30:05 CST", item.FirstPickupString);
            Assert.Equal("1,125.00 USD PAID", item.PayString);
            Assert.Equal("Cancelled", item.OrderNumbersString);

            // With no pickup, no rate and no order numbers, each string falls back to an empty
            // part. The pickup string keeps only its separators, and both Has flags are false.
            var bare = new Manifest { Status = new IDNameViewModel(2320, "Dispatched"), OrderNumbers = new int[0] };
            Assert.Equal((",  - ", false, "", false, ""), (bare.FirstPickupString, bare.HasFirstPickup, bare.PayString, bare.HasPay, bare.OrderNumbersString));
        }

        [Theory]
        [InlineData("Departed", "ic_check_black.png", "Green")]
        [InlineData("In Transit", "in_transit.png", "Blue")]
        [InlineData("Arrived", "ic_access_time_black.png", "Orange")]
        [InlineData("", null, "Transparent")]
        [InlineData("Cancelled", null, "Transparent")]
        public void ManifestProfile_StopStatusIconAndColour(string status, string icon, string colour)
        {
            // The two helpers are private static methods taking the status string, so the test
            // reaches them by reflection with that one argument.
            object Call(string name) => typeof(ManifestProfile).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { status });
            // A null return and a non-file image source both compare as null, which is what the
            // unknown and empty status rows expect.
            Assert.Equal(icon, (Call("GetStatusIcon") as FileImageSource)?.File);
            // The colour name is looked up as a public static field of Color, so each row must use
            // an existing field name.
            Assert.Equal(typeof(Color).GetField(colour).GetValue(null), Call("GetStatusColor"));
        }

        [Fact]
        public void PaySummary_DeductionWithoutCurrencyTakesThePays()
        {
            using var run = AppRun.Start(before: r =>
            {
                // Edits go through the same lock on the shared state before the app starts reading
                // it.
                lock (r.Tms.State)
                {
                    // 5002: pay in CAD, a deduction without a currency.
                    foreach (var item in r.Tms.State.Manifests[1]["PayItems"].AsArray()) item["Currency"] = "CAD";
                    r.Tms.State.Manifests[1]["Deductions"] = System.Text.Json.Nodes.JsonNode.Parse("[{\"DeductionType\":\"Fuel\",\"Amount\":50.5,\"Currency\":null}]");
                }
            });

            // The page is built on the main thread. BindingContext stays null until both links
            // have loaded, which is what the next wait relies on.
            var page = run.OnMain(() => new ManifestPaySummary(
                new SitemapLink("GetSettlementLineItems", $"{run.Tms.BaseUrl}/manifests/1002/pay-items"),
                new SitemapLink("GetDeductions", $"{run.Tms.BaseUrl}/manifests/1002/deductions")));
            run.WaitFor(() => page.BindingContext != null);
            // The net total is the pay total minus the deduction: 1,480.00 − 50.50 = 1,429.50.
            var totals = (ManifestPaySummary.PaySummaryViewModel)page.BindingContext;
            // 260 × 5 + 2 × 90 = 1,480; the deduction takes the pay's currency.
            Assert.Equal(new[] { "1,480.00 CAD", "50.50 CAD", "1,429.50 CAD" }, new[] { totals.PayTotal.Display, totals.DeductionTotal.Display, totals.NetTotal.Display });
        }
    }
}
