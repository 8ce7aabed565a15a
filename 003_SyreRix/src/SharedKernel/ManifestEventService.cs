/*
 * Fetches and posts three manifest stop events (arrive, delivered and loaded). Each event has a
 * view model that is loaded, a command model that is posted back, and a static Fetch and Send
 * method. Fetch resolves BradeTixHttpClientFactory through Xamarin.Forms DependencyService,
 * queries the given link and returns the view model; it throws when the link is null. Send
 * serializes the command model to JSON and passes it, with the given command, to
 * CommandHttpContent; it skips the call when the command is null. No state is kept between calls,
 * and each call asks the factory for a client again.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using Newtonsoft.Json;
using SharedKernel.ViewModels;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using static SharedKernel.SummaryViewModels;

namespace SharedKernel
{
    public class ManifestEventService
    {

        #region Arrive

        /// <summary>
        /// Holds the fields shared by every event command: the event time, a free-text note and the
        /// vehicle position. The subclasses add only their event-specific fields, and the whole
        /// object is serialized as the request body.
        /// </summary>
        public class EventCommandModelBase
        {
            public DateTime DateTime { get; set; }
            public string Note { get; set; }
            public LatLngViewModel VehicleLatLng { get; set; }
        }

        public class ArriveCommandModel : EventCommandModelBase
        {
            /// <summary>
            /// Nullable here, while ArrivalEvent.ReasonLate is a plain int, so a command can be
            /// sent with no late reason, and that field serializes as null.
            /// </summary>
            public int? ReasonLate { get; set; }
        }



        public class ArriveViewModel
        {
            public FlagViewModel ReasonsLate { get; set; }

            public class ArrivalEvent
            {
                public int ReasonLate { get; set; }
                /// <summary>
                /// Defaults to the UTC time at which the object is constructed, so a response that
                /// omits DateTime leaves the time of deserialization in place.
                /// </summary>
                public DateTime DateTime { get; set; } = DateTime.UtcNow;
            }

            public ArrivalEvent Event { get; set; } = new ArrivalEvent();

            /// <summary>
            /// Summary is a public field, not a property; Newtonsoft.Json still fills public
            /// fields, so it deserializes like its neighbours.
            /// </summary>
            public SummaryViewModel Summary = new SummaryViewModel();


            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
            public AtLocationViewModel Location { get; set; } = new AtLocationViewModel();
            public AtLocationTypesViewModel LocationTypes { get; set; }
            /// <summary>
            /// Commands has no initializer and is null unless the response supplies it; the same
            /// holds for LocationTypes.
            /// </summary>
            public IList<SitemapCommand> Commands { get; set; }
        }


        public static async Task<ArriveViewModel> FetchArrive(SitemapLink link)
        {
            // A null link is never queried; control falls to the throw below, so callers must pass
            // a link or handle InvalidOperationException.
            if (link != null)
            {
                // BradeTixHttpClientFactory must be registered with DependencyService before this
                // runs.
                return await DependencyService.Get<BradeTixHttpClientFactory>()
                     .GetHttpClient()
                     .QueryAsync<View, ArriveViewModel>(
                         null,
                         link,
                         response =>
                         {
                             return Task.CompletedTask;
                         });
            }



            throw new InvalidOperationException("No Arrive Link");
        }


        public static async Task SendArrive(SitemapCommand command, ArriveCommandModel data)
        {
            // Unlike FetchArrive, a null command does not throw: the method completes and nothing
            // is sent.
            if (command != null)
            {
                var client = DependencyService.Get<BradeTixHttpClientFactory>()
                         .GetHttpClient();

                // The whole command model, base fields included, is serialized with
                // Newtonsoft.Json defaults and sent as UTF-8 application/json.
                var content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                // The call is awaited, so any exception from CommandHttpContent reaches the caller
                // of SendArrive.
                await client.CommandHttpContent(command, content);
            }
        }
        #endregion

        #region Delivered
        /// <summary>
        /// Adds proof of delivery and signature text to the shared event fields; SendDelivered
        /// posts it.
        /// </summary>
        public class DeliveredCommandModel : EventCommandModelBase
        {
            public string ProofOfDelivery { get; set; }
            public string Signature { get; set; }
        }

        public class DeliveredViewModel
        {
            public class DeliveredEvent
            {
                public string ProofOfDelivery { get; set; }
                /// <summary>
                /// Defaults to the UTC time at construction, as in ArrivalEvent.
                /// </summary>
                public DateTime DateTime { get; set; } = DateTime.UtcNow;
            }

            public DeliveredEvent Event { get; set; } = new DeliveredEvent();

            public SummaryViewModel Summary { get; set; } = new SummaryViewModel();
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
            /// <summary>
            /// Commands has no initializer and is null unless the response supplies it.
            /// </summary>
            public IList<SitemapCommand> Commands { get; set; }

        }


        /// <summary>
        /// Follows the same flow as FetchArrive: it deserializes into DeliveredViewModel and throws
        /// when the link is null.
        /// </summary>
        public static async Task<DeliveredViewModel> FetchDelivered(SitemapLink link)
        {
            if (link != null)
            {
                return await DependencyService.Get<BradeTixHttpClientFactory>()
                     .GetHttpClient()
                     .QueryAsync<View, DeliveredViewModel>(
                         null,
                         link,
                         response =>
                         {
                             return Task.CompletedTask;
                         });
            }



            throw new InvalidOperationException("No Delivered Link");
        }



        /// <summary>
        /// Follows the same flow as SendArrive: a null command is skipped without error.
        /// </summary>
        public static async Task SendDelivered(SitemapCommand command, DeliveredCommandModel data)
        {
            if (command != null)
            {
                var client = DependencyService.Get<BradeTixHttpClientFactory>()
                         .GetHttpClient();

                var content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                await client.CommandHttpContent(command, content);
            }
        }
        #endregion

        #region Loaded

        public class LoadedCommand : EventCommandModelBase
        {
            /// <summary>
            /// Starts empty, so a load with no bills of lading serializes as an empty array rather
            /// than null.
            /// </summary>
            public IList<ManifestStopLoadedBillOfLading> BOLs { get; set; } = new List<ManifestStopLoadedBillOfLading>();


            /// <summary>
            /// Measurements are nullable, so an unmeasured value serializes as null. Each unit is
            /// sent as a plain int code, whereas the view model carries units as IDNameViewModel.
            /// </summary>
            public class ManifestStopLoadedBillOfLading
            {
                public int BillOfLadingID { get; set; }
                public string BOLReferenceNumber { get; set; }

                public float? Pieces { get; set; }
                public int PieceUnit { get; set; }

                public float? Weight { get; set; }
                public int WeightUnit { get; set; }

                public float? Length { get; set; }
                public float? Width { get; set; }
                public float? Height { get; set; }
                public int DimensionUnit { get; set; }
            }
        }

        public class LoadedViewModel
        {

            /// <summary>
            /// Holds one set of measurements. LoadedEventBillOfLading holds two of these, Ordered
            /// and Actual, so ordered and actual figures are kept apart.
            /// </summary>
            public class LoadedEventBillOfLadingInfo
            {
                public float Pieces { get; set; }

                public IDNameViewModel PieceType { get; set; }

                public float Weight { get; set; }

                public IDNameViewModel WeightUnit { get; set; }

                public float Length { get; set; }
                public float Width { get; set; }
                public float Height { get; set; }
                public IDNameViewModel DimensionUnit { get; set; }
            }

            public class LoadedEventBillOfLading
            {
                public int BillOfLadingID { get; set; }
                public string BillOfLadingNumber { get; set; }

                /// <summary>
                /// Ordered and Actual have no initializer and are null unless the response sets
                /// them.
                /// </summary>
                public LoadedEventBillOfLadingInfo Ordered { get; set; }
                public LoadedEventBillOfLadingInfo Actual { get; set; }


                public List<OrderPartViewModel> Parts { get; set; } = new List<OrderPartViewModel>();
            }

            public class OrderPartViewModel
            {
                public int PartID { get; set; }
                public string PartNumber { get; set; }
                public IDNameViewModel Commodity { get; set; }
                public string Description { get; set; }
                public float PieceCount { get; set; }
                public IDNameViewModel PieceType { get; set; }
                public float Weight { get; set; }
                public IDNameViewModel WeightUnit { get; set; }
                public float Length { get; set; }
                public float Width { get; set; }
                public float Height { get; set; }
                public IDNameViewModel DimensionUnit { get; set; }



                /// <summary>
                /// The Actual values are nullable, unlike the ordered figures above, so a part can
                /// carry ordered values with its actuals left unset.
                /// </summary>
                public float? ActualPieceCount { get; set; }
                public IDNameViewModel ActualPieceType { get; set; }
                public float? ActualWeight { get; set; }
                public IDNameViewModel ActualWeightUnit { get; set; }
                public float? ActualLength { get; set; }
                public float? ActualWidth { get; set; }
                public float? ActualHeight { get; set; }
                public IDNameViewModel ActualDimensionUnit { get; set; }
                public bool Stackable { get; set; }
                public bool BreakDown { get; set; }
                public float DimFactor { get; set; }
                public float DimWeight { get; set; }
                public bool UseDimWeight { get; set; }
                public float UsedWeight { get; set; }
                public string OriginCountry { get; set; }
                public decimal FreightValue { get; set; }
                public IDNameViewModel FreightValueCurrency { get; set; }

                public CurrencyAmountViewModel FreightValueViewModel { get; set; }

                /// <summary>
                /// Needs PieceType to be set. For example, a PieceCount of 3 and a PieceType.Name
                /// of "Pallet" give "3 Pallet".
                /// </summary>
                public string PieceLabel => $"{PieceCount} {PieceType.Name}";

                /// <summary>
                /// Needs WeightUnit to be set, since its ID is passed both to the rounding helper
                /// and to the symbol helper; the two results are joined by a space.
                /// </summary>
                public string WeightLabel => $"{ConversionHelper.RoundWeightToUnit(Weight, WeightUnit.ID)} {UnitOfMeasureHelper.WeightSymbol(WeightUnit.ID)}";
            }

            public class LoadedEvent
            {
                public DateTime DateTime { get; set; } = DateTime.UtcNow;
                public IList<LoadedEventBillOfLading> BOLs { get; set; } = new List<LoadedEventBillOfLading>();
            }



            public LoadedEvent Event { get; set; } = new LoadedEvent();

            public SummaryViewModel Summary { get; set; } = new SummaryViewModel();

            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();

            public IList<SitemapCommand> Commands { get; set; }

            /// <summary>
            /// Get-only but created up front; Newtonsoft.Json fills an existing collection through
            /// the getter, so notes in a response are still loaded.
            /// </summary>
            public IList<NotesResponse.Note> Notes { get; } = new List<NotesResponse.Note>();

            /// <summary>
            /// These option arrays have no initializer and are null when the response omits them.
            /// </summary>
            public IDNameViewModel[] PieceTypes { get; set; }
            public IDNameViewModel[] WeightUnits { get; set; }
            public IDNameViewModel[] DimensionUnits { get; set; }

        }


        /// <summary>
        /// Follows the same flow as FetchArrive, deserializing into LoadedViewModel.
        /// </summary>
        public static async Task<LoadedViewModel> FetchLoaded(SitemapLink link)
        {
            if (link != null)
            {
                return await DependencyService.Get<BradeTixHttpClientFactory>()
                     .GetHttpClient()
                     .QueryAsync<View, LoadedViewModel>(
                         null,
                         link,
                         response =>
                         {
                             return Task.CompletedTask;
                         });
            }



            throw new InvalidOperationException("No Loaded Link");
        }


        /// <summary>
        /// Follows the same flow as SendArrive; the BOLs list is serialized together with the
        /// shared event fields.
        /// </summary>
        public static async Task SendLoaded(SitemapCommand command, LoadedCommand data)
        {
            if (command != null)
            {
                var client = DependencyService.Get<BradeTixHttpClientFactory>()
                         .GetHttpClient();

                var content = new System.Net.Http.StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                await client.CommandHttpContent(command, content);
            }
        }

        #endregion
    }
}
