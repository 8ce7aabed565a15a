using System;
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using Xunit;
using History = SharedKernel.DriverProfileService.DriverServiceHistoryResponse.ViewModelServiceHistory;

namespace SyreRix.Tests
{
    public class CoreLabelTests
    {
        [Fact]
        public void FormatLocal_InTheManifestTimezone()
        {
            var chicago = new TimeZoneViewModel(1, "Central", "CST", "America/Chicago");
            var winter = new DateTime(2024, 1, 15, 18, 30, 5);

            Assert.Equal("01/15/2024 12:30:05 CST", winter.FormatLocal(chicago));
            Assert.Equal("Mon, Jan 15 2024 12:30 PM CST", winter.FormatLocal(chicago, DateTimeFormatOptions.Pretty, DateTimeFormatOptions.NoSeconds));
            Assert.Equal("07/01/2024 13:30:05 CST", new DateTime(2024, 7, 1, 18, 30, 5, DateTimeKind.Utc).FormatLocal(chicago));
            Assert.Equal("01/15/2024 12:30:05 CST", DateTime.SpecifyKind(winter, DateTimeKind.Utc).ToLocalTime().FormatLocal(chicago));

            // Without a known timezone: the device's, with no name.
            Assert.Equal(winter.FormatLocal(), winter.FormatLocal(new TimeZoneViewModel(2, "X", "XT", "Nowhere/None")));
            Assert.Equal(winter.FormatLocal(), winter.FormatLocal(null));
        }

        [Theory]
        [InlineData(2, 1, 5, "2 days, 1 hr, 5 mins")]
        [InlineData(1, 2, 1, "1 day, 2 hrs, 1 min")]
        [InlineData(366, 0, 0, "Not Set")]
        [InlineData(0, 0, 0.5, "")]
        public void ServiceHistory_LengthLabel(int days, int hours, double minutes, string expected)
        {
            var outDate = new DateTime(2024, 3, 1, 8, 0, 0);
            var history = new History { OutServiceDate = outDate, InServiceDate = outDate.AddDays(days).AddHours(hours).AddMinutes(minutes) };
            Assert.Equal(expected, history.LengthLabel);
        }

        [Fact]
        public void ServiceHistory_StatusAndYesNoLabels()
        {
            Assert.Equal(new[] { "Pending", "Approved", "Denied", "Unknown" },
                Array.ConvertAll(new[] { 0, 1, 2, 3 }, s => new History { RequestStatus = s }.RequestStatusLabel));

            var yes = new History { IsConfirmed = true, CanDriverConfirmInService = true };
            var no = new History();
            Assert.Equal(("Yes", "Yes"), (yes.IsConfirmedYesNo, yes.CanDriverConfirmInServiceYesNo));
            Assert.Equal(("No", "No"), (no.IsConfirmedYesNo, no.CanDriverConfirmInServiceYesNo));
        }
    }
}
