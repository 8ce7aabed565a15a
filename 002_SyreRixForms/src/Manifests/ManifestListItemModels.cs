/*
 * Data shapes for manifest list rows. Manifest adds read-only display strings derived from
 * FirstPickup, Timezone, Status and ManifestRate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using SharedKernel.GlobalModels;
using SharedKernel.ViewModels;

namespace SyreRix.Forms.Manifests {
    public static class ManifestListItemModels {
        public class Manifest {
            public int ID { get; set; }
            public int ManifestNumber { get; set; }
            public AccountViewModel Account { get; set; }
            public int[] OrderNumbers { get; set; }
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
            public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
            public IDNameViewModel Status { get; set; }

            public DateTime? DateTime { get; set; }
            public TimeZoneViewModel Timezone { get; set; }

            /// <summary>
            /// Uses the actual arrival time when set, otherwise the scheduled time, both formatted
            /// for Timezone; null when there is no first pickup.
            /// </summary>
            public string DateTimeString => FirstPickup?.ArriveDateTime != null ? FirstPickup.ArriveDateTime.Value.FormatLocal(Timezone) : FirstPickup?.ScheduledDateTime.FormatLocal(Timezone);

            public ManifestRateViewModel ManifestRate { get; set; }
            public StopViewModel FirstPickup { get; set; }
            public StopViewModel LastDelivery { get; set; }

            /// <summary>
            /// A status ID of 2322 shows "Cancelled". Otherwise order numbers {101, 102} become
            /// "101, 102".
            /// </summary>
            public string OrderNumbersString => Status.ID == 2322 ? "Cancelled" : string.Join(", ", OrderNumbers);
            /// <summary>
            /// City "Dallas" and State "TX" give "Dallas, TX - " followed by DateTimeString. With
            /// no first pickup the nulls concatenate as empty, leaving ", - ".
            /// </summary>
            public string FirstPickupString => FirstPickup?.City + ", " + FirstPickup?.State + " - " + DateTimeString;
            public bool HasFirstPickup => FirstPickup != null;
            /// <summary>
            /// Empty when there is no rate. Otherwise the amount's Display text is followed by
            /// PostedString, such as "PAID".
            /// </summary>
            public string PayString => HasPay ? ManifestRate.PayAmount.Display + " " + ManifestRate.PostedString : "";
            public bool HasPay => ManifestRate != null;
        }
        
        public class StopViewModel {
            public string City { get; set; }
            public string State { get; set; }
            public DateTime ScheduledDateTime { get; set; }
            public DateTime? ArriveDateTime { get; set; }
        }

        public class AccountViewModel {
            public Guid AccountID { get; set; }
            public int SubscriberCode { get; set; }
            public string SubscriberName { get; set; }
        }

        public class ManifestRateViewModel {
            public CurrencyAmountViewModel PayAmount { get; set; }
            public IDNameViewModel Status { get; set; }
            public bool IsPosted { get; set; }
            /// <summary>
            /// Unposted rates are shown as an estimate.
            /// </summary>
            public string PostedString => IsPosted ? "PAID" : "ESTIMATE";
        }
    }
}
