/*
 * Checks ServiceHistory's LengthLabel, built from the gap between out-of-service and in-service
 * times: days, hours and minutes with singular or plural units, "Not Set" for a 366-day gap, and
 * an empty label under one minute.
 */
using System;
using Xunit;
using History = SharedKernel.DriverProfileService.DriverServiceHistoryResponse.ViewModelServiceHistory;

namespace SyreRix.Tests
{
    public class CoreLabelTests
    {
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
    }
}
