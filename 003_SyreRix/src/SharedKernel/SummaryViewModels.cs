/*
 * Holds the summary shapes shared by the manifest event view models, which bring them in with
 * using static. SummaryViewModel gathers the order and manifest numbers, the stop, the schedule,
 * the contacts and the assets, along with lists of pickups and deliveries. Each pickup or delivery
 * is an EventStopSummary, which carries one EventStopBillOfLading with its piece and weight
 * figures. The outer class only groups these types and has no members of its own.
 */
using System;
using System.Collections.Generic;

using SyreRix.Core.Orders.Shared;
using SharedKernel.ViewModels;

namespace SharedKernel
{
    public class SummaryViewModels
    {
        public SummaryViewModels()
        {
        }

        public class SummaryViewModel
        {
            public int OrderNumber { get; set; }
            public CurrentMovement MovementNumber { get; set; }

            public int ManifestNumber { get; set; }

            /// <summary>
            /// Pickups and Deliveries start empty, as do Links and Commands. Address, Location,
            /// LocationTypes and both contacts have no initializer and are null unless set.
            /// </summary>
            public IList<EventStopSummary> Pickups { get; set; } = new List<EventStopSummary>();
            public IList<EventStopSummary> Deliveries { get; set; } = new List<EventStopSummary>();
            public AddressViewModel Address { get; set; }
            public string StopEvent { get; set; }

            public AtLocationViewModel Location { get; set; }
            public AtLocationTypesViewModel LocationTypes { get; set; }

            public float Pieces { get; set; }
            public float Weight { get; set; }
            public string ReferenceNumber { get; set; }

            public CustomerContact OrderContact { get; set; }
            public string OrderCustomerName { get; set; }

            public CustomerContact StopContact { get; set; }

            /// <summary>
            /// ScheduledDateTime is non-nullable and always holds a value, while the original,
            /// earliest and latest times may be absent.
            /// </summary>
            public DateTime? OriginalScheduledDateTime { get; set; }
            public DateTime ScheduledDateTime { get; set; }
            public DateTime? EarliestDateTime { get; set; }
            public DateTime? LatestDateTime { get; set; }

            public string StopVerb { get; set; }
            public bool LastEvent { get; set; }

            /// <summary>
            /// Assets starts as a new instance, so it can be read without a null check.
            /// </summary>
            public ManifestAssets Assets { get; set; } = new ManifestAssets();

            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();

            public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();


        }

        public class EventStopSummary
        {
            public string Name { get; set; }
            public string StopEvent { get; set; }
            public AddressViewModel Address { get; set; }
            public CustomerPhoneNumbersValue PhoneNumber { get; set; }

            public string ContactName { get; set; }

            public CustomerContactPhoneNumbersValue ContactPhoneNumber { get; set; }

            public TimeZoneViewModel Timezone { get; set; }

            /// <summary>
            /// HoursOfOperation starts empty; BillOfLading, Address and Timezone are null unless
            /// set.
            /// </summary>
            public IList<HoursOfOperationViewModel> HoursOfOperation { get; set; } = new List<HoursOfOperationViewModel>();

            public EventStopBillOfLading BillOfLading { get; set; }
        }

        public class EventStopBillOfLading
        {
            public float Pieces { get; set; }

            public IDNameViewModel PieceType { get; set; }

            public float Weight { get; set; }

            public IDNameViewModel WeightUnit { get; set; }
        }
    }
}
