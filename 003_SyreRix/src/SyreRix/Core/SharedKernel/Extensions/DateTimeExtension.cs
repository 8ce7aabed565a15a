using System;
using System.Globalization;
using System.Linq;
using SyreRix.Core.Orders.Shared;

namespace SyreRix.Core.SharedKernel.Extensions
{
    public enum DateTimeFormatOptions
    {
        Pretty,
        NoSeconds,
    }

    public static class DateTimeExtension
    {
        /// <summary>
        /// Dates from the TMS are UTC; a date of unspecified kind is read as UTC.
        /// </summary>
        public static string FormatLocal(this DateTime value)
        {
            return Format(ToUtc(value).ToLocalTime(), null, new DateTimeFormatOptions[0]);
        }

        /// <summary>
        /// Shown in the given timezone (by its IANA name) followed by its short name; without a
        /// known timezone, in the device's.
        /// </summary>
        public static string FormatLocal(this DateTime value, TimeZoneViewModel timezone, params DateTimeFormatOptions[] options)
        {
            var utc = ToUtc(value);
            TimeZoneInfo zone = null;
            if (!string.IsNullOrWhiteSpace(timezone?.IANA))
            {
                TimeZoneInfo.TryFindSystemTimeZoneById(timezone.IANA, out zone);
            }

            var local = zone == null ? utc.ToLocalTime() : TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            return Format(local, zone == null ? null : timezone.ShortName, options);
        }

        static DateTime ToUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        static string Format(DateTime local, string zoneName, DateTimeFormatOptions[] options)
        {
            var format = options.Contains(DateTimeFormatOptions.Pretty) ? "ddd, MMM d yyyy h:mm:ss tt" : "MM/dd/yyyy HH:mm:ss";
            if (options.Contains(DateTimeFormatOptions.NoSeconds))
            {
                format = format.Replace(":ss", "");
            }

            return $"{local.ToString(format, CultureInfo.InvariantCulture)} {zoneName}".Trim();
        }
    }
}
