/*
 * The manifest nests its stops, movements, orders and rate as inner types, and stops, movements
 * and the rate carry their own links or commands for follow-up requests. Every list property
 * starts as an empty list, so one that is never set reads as empty, not null. ManifestHeader,
 * ManifestRate, PlanOffer and a location's Timezone start null, while a stop's Location starts as
 * an empty object.
 */
using System;
using System.Collections.Generic;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.ViewModels;
using static SharedKernel.ViewModels.ReferenceNumberViewModels;

namespace SharedKernel.ManifestService
{
    /// <summary>
    /// One manifest as the manifest link returns it: header, stops, movements, orders and rate.
    /// PlanOffer is set only when the manifest is a plan offer.
    /// </summary>
    public class ManifestViewModel
    {
        public ManifestHeaderViewModel ManifestHeader { get; set; }
        public IList<ManifestStopViewModel> Stops { get; set; } = new List<ManifestStopViewModel>();
        public IList<MovementViewModel> Movements { get; set; } = new List<MovementViewModel>();
        public IList<OrderViewModel> Orders { get; set; } = new List<OrderViewModel>();
        public ManifestRateViewModel ManifestRate { get; set; }
        /// <summary>
        /// ManifestPage looks in PlanOffer's commands for "RejectPlanOffer" and shows its Reject
        /// toolbar item only when that command is there.
        /// </summary>
        public OfferViewModel PlanOffer { get; set; }
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();

        /// <summary>
        /// Distances are sent in kilometers and shown in DistanceUnit (a DistanceUnitOfMeasure code:
        /// 1 miles, 2 kilometers, 3 nautical miles), e.g. 160.9 with unit 1 shows "100 mi".
        /// </summary>
        public class ManifestHeaderViewModel
        {
            public int ManifestID { get; set; }
            public int ManifestNumber { get; set; }
            public float LoadedDistance { get; set; }
            public float EmptyDistance { get; set; }
            public int DistanceUnit { get; set; }
            /// <summary>
            /// Both strings use the one DistanceUnit with the same rounding and symbol helpers, so
            /// loaded and empty distances always show in the same unit.
            /// </summary>
            public string LoadedDistanceString => $"{ConversionHelper.RoundDistanceToUnit(LoadedDistance, DistanceUnit)} {UnitOfMeasureHelper.DistanceSymbol(DistanceUnit)}";
            public string EmptyDistanceString => $"{ConversionHelper.RoundDistanceToUnit(EmptyDistance, DistanceUnit)} {UnitOfMeasureHelper.DistanceSymbol(DistanceUnit)}";
        }

        /// <summary>
        /// StopStatus is a display text such as "Arrived", "In Transit" or "Departed"; EventType
        /// "Empty Start" marks the empty start of the manifest.
        /// </summary>
        public class ManifestStopViewModel
        {
            public int ManifestStop { get; set; }
            public int OrderNumber { get; set; }
            public string EventType { get; set; }
            /// <summary>
            /// Starting as an empty object means a path such as Location.Name reaches a null Name,
            /// not a null Location, when Location is never set.
            /// </summary>
            public StopLocationViewModel Location { get; set; } = new StopLocationViewModel();
            public string StopStatus { get; set; }
            public int NoteCount { get; set; }
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
        }

        public class StopLocationViewModel
        {
            public string Name { get; set; }
            public string CityState { get; set; }
            /// <summary>
            /// Null when the stop has no scheduled time. With Timezone it can go through
            /// DateTimeExtension.FormatLocal, which falls back to the device's zone when Timezone
            /// is null or its IANA name isn't found.
            /// </summary>
            public DateTime? Scheduled { get; set; }
            public TimeZoneViewModel Timezone { get; set; }
        }

        public class MovementViewModel
        {
            public int OrderID { get; set; }
            public int OrderNumber { get; set; }
            public IList<NotesResponse.Note> Notes { get; set; } = new List<NotesResponse.Note>();
            public IList<OrderAttributeViewModel> Attributes { get; set; } = new List<OrderAttributeViewModel>();
            public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
        }

        public class OrderAttributeViewModel
        {
            public string Name { get; set; }
            public string Comment { get; set; }
        }

        public class OrderViewModel
        {
            public int OrderNumber { get; set; }
            /// <summary>
            /// ReferenceNumberViewModel is the nested type brought in by the using static of
            /// ReferenceNumberViewModels.
            /// </summary>
            public IList<ReferenceNumberViewModel> ReferenceNumbers { get; set; } = new List<ReferenceNumberViewModel>();
        }

        public class ManifestRateViewModel
        {
            public CurrencyAmountViewModel PayAmount { get; set; }
            public bool IsPosted { get; set; }
            /// <summary>
            /// IsPosted is false unless set, so a rate shows "ESTIMATE" until it is marked posted.
            /// </summary>
            public string PostedString => IsPosted ? "PAID" : "ESTIMATE";
            /// <summary>
            /// These links lead to the rate's pay line items and deductions, whose responses are
            /// the types in ManifestRateModels.
            /// </summary>
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
        }
    }
}
