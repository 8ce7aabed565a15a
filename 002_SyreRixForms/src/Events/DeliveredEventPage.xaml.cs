/*
 * Lets a driver confirm a delivery. SetEventInfo loads the delivered response, fills the form,
 * adds a stop pin, loads notes and adds the current position pin, then hides the spinner. A
 * signature arrives from EventSignaturePage through MessagingCenter and is kept as PNG bytes. The
 * Confirm Delivered button runs Save, which validates the form, reads the current position and
 * sends the command, then returns to the root page if the server accepts it.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using static SharedKernel.ManifestEventService;
using static SharedKernel.ManifestService.ManifestViewModel;
using static SharedKernel.SummaryViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using SyreRix.SharedKernel.Helpers.DistanceCalculation;
using SyreRix.Forms.Behaviors;
using SyreRix.SharedKernel.Extensions;

#nullable enable
namespace SyreRix.Forms.Events
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeliveredEventPage : ContentPage
    {
        private readonly IFileLogger _logger;
        private readonly ILocationService _locationService;
        private readonly IBradeTixHttpClient _httpClient;
        /// <summary>
        /// The orders are only used to find reference numbers for the loaded order number.
        /// </summary>
        private readonly IList<OrderViewModel> _orders;
        /// <summary>
        /// This is the link that LoadData fetches from; it is set by SetEventInfo.
        /// </summary>
        private SitemapLink _link;
        /// <summary>
        /// This stays null until LoadData finishes the fetch, and Save does nothing while it is
        /// null.
        /// </summary>
        private DeliveredViewModel _deliveredResponse;
        /// <summary>
        /// This holds the PNG bytes of the last signature captured, or null if none was captured;
        /// Save sends it as base64.
        /// </summary>
        private byte[] _imageSignature;
        private readonly DeliverEventViewModel _viewModel;

        public DeliveredEventPage(IList<OrderViewModel> orders)
        {
            _logger = DependencyService.Get<ILogManager>().GetLogger();
            _locationService = DependencyService.Get<ILocationService>();
            _httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();

            _orders = orders;

            InitializeComponent();

            Title = "Deliver";

            _viewModel = new DeliverEventViewModel();
            BindingContext = _viewModel;

            // The signature page sends this message when Done is tapped. The handler runs on the
            // main thread because it changes controls.
            MessagingCenter.Subscribe<EventSignaturePage, SignatureCaptured>(this, "SignatureCaptured", (sender, arg) =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // A blank proof text from the signature page leaves the entry as it is and
                    // does not clear it.
                    if (!string.IsNullOrWhiteSpace(arg.ProofOfDelivery))
                    {
                        ProofOfDelivery.Text = arg.ProofOfDelivery;
                    }
                    _imageSignature = arg.ImageBytes;
                    SignaturePreview.IsVisible = true;
                    // The stream factory reads the field each time it runs, so it always wraps the
                    // current signature bytes.
                    SignaturePreview.Source = ImageSource.FromStream(() => new MemoryStream(_imageSignature));
                });
            });

            ToolbarItems.Add(new ToolbarItem("Confirm Delivered", null, () =>
            {
                // Save runs without being awaited, and exceptions go to ErrorHandler.
                Save().FireAndForgetSafeAsync(new ErrorHandler());
            })
            {
                Order = ToolbarItemOrder.Default,
                Priority = 0
            });

            //Gestures
            var signatureIconTap = new TapGestureRecognizer();
            signatureIconTap.Tapped += (s, e) =>
            {
                // The signature page is seeded with the current proof text, the first delivery's
                // name and the stop address.
                Navigation.PushAsync(new EventSignaturePage(ProofOfDelivery.Text, _deliveredResponse.Summary.Deliveries.FirstOrDefault()?.Name, _deliveredResponse.Summary.Address)).FireAndForgetSafeAsync(new ErrorHandler());
            };
            SignatureIcon.GestureRecognizers.Add(signatureIconTap);

            var addressTap = new TapGestureRecognizer();
            addressTap.Tapped += async (s, e) =>
            {
                await OpenExternalApp.LaunchMap(_deliveredResponse.Summary.Address);
            };
            AddressClickable.GestureRecognizers.Add(addressTap);
        }

        /// <summary>
        /// A page that has left the navigation stack (delivered, or closed) stops listening for
        /// signatures; one that is only covered by the signature page keeps listening.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // While the signature page is pushed on top, this page is still on the stack, so it
            // keeps its subscription and can receive the signature.
            if (!Navigation.NavigationStack.Contains(this))
            {
                MessagingCenter.Unsubscribe<EventSignaturePage, SignatureCaptured>(this, "SignatureCaptured");
            }
        }

        private async Task Save()
        {
            // The spinner is only hidden when LoadData completes, so this blocks confirming before
            // everything has loaded.
            if (ActivityIndicator.IsVisible)
            {
                return;
            }

            if (!ValidateForm())
            {
                return;
            }

            if (_deliveredResponse == null)
            {
                return;
            }

            Location location;
            try
            {
                // GetOrThrow turns a missing position into a PositionException, which is caught
                // just below.
                location = (await _locationService.GetCurrentPosition()).GetOrThrow(new PositionException());
            }
            catch (PositionException exception)
            {
                _logger.Fatal("ArriveEventPage:Confirm:PositionError:" + exception.Message);
                _logger.Fatal("ArriveEventPage:Confirm:PositionError:" + exception.StackTrace);
                // The alert is posted to the main thread, and Save stops without sending anything.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await DisplayAlert("Position Error", "Circle Mobile could not get your position.", "Dismiss");
                });
                
                return;
            }

            // The command must be the single one with Rel "Empty". SingleOrDefault throws if more
            // than one matches, and if none matches Save just returns.
            var executionCommand = _deliveredResponse.Commands.Where(x => x.Rel == "Empty").SingleOrDefault();
            if (executionCommand == null)
            {
                return;
            }

            // With no signature, an empty string is sent instead of null.
            string base64SignatureString = "";
            if (_imageSignature != null)
            {
                base64SignatureString = Convert.ToBase64String(_imageSignature);
            }

            // The date picker gives a date at midnight, and adding the time picker's TimeOfDay
            // (for example 14:30) gives that date at 14:30.
            var commandModel = new DeliveredCommandModel
            {
                ProofOfDelivery = ProofOfDelivery.Text,
                DateTime = DeliveredDate.Date + DeliveredTime.Time,
                Note = Note.Text,
                Signature = base64SignatureString,
                VehicleLatLng = new LatLngViewModel((float)location.Latitude, (float)location.Longitude)
            };

            try
            {
                // The page only leaves when the call returns true. A false result keeps the user
                // on the form with no message.
                if (await _httpClient.CommandAsync(executionCommand, commandModel))
                {
                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        await Navigation.PopToRootAsync();
                    });
                }
            }
            catch (Exception exception)
            {
                // Errors from the command call are shown on this page and not rethrown.
                SyreRix.SharedKernel.Helpers.UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }

        /// <summary>
        /// The entry passes if every entry behavior reports it valid. The shown error text comes
        /// from the first behavior that does not.
        /// </summary>
        private bool ValidateForm()
        {
            //Filter behaviors that are for entries only
            var proofOfDeliveryEntryBehaviors = ProofOfDelivery.Behaviors.OfType<BaseBehavior<Entry>>();

            //Validate proof of delivery field
            if (!proofOfDeliveryEntryBehaviors.All(x => x.GetIsValid(ProofOfDelivery)))
            {
                // Only the first failing behavior's message is shown. The error label is not
                // hidden again by a later successful validation in this method.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ProofOfDeliveryErrorText.Text = proofOfDeliveryEntryBehaviors.First(x => !x.GetIsValid(ProofOfDelivery)).GetErrorText(ProofOfDelivery);
                    ProofOfDeliveryErrorText.IsVisible = true;
                });
                return false;
            }

            return true;
        }

        public void SetEventInfo(SitemapLink link)
        {
            _link = link;
            // Loading starts without being awaited, so the caller returns before the data is
            // there.
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadData()
        {
            _deliveredResponse = await FetchDelivered(_link);
            Device.BeginInvokeOnMainThread(() =>
            {
                // Control updates are posted to the main thread, while the pin and notes work
                // below continues on the current thread.
                OrderNumberLabel.Text = _deliveredResponse.Summary.OrderNumber.ToString();

                // SingleOrDefault throws if two orders share this order number. If no order
                // matches, the reference list is hidden.
                var order = _orders.SingleOrDefault(x => x.OrderNumber == _deliveredResponse.Summary.OrderNumber);
                if (order != null && order.ReferenceNumbers.Any())
                {
                    ReferenceNumberLayout.IsVisible = true;
                    BindableLayout.SetItemsSource(ReferenceNumberLayout, order.ReferenceNumbers);
                }
                else
                {
                    ReferenceNumberLayout.IsVisible = false;
                }

                // The event time is converted to local time and split across the two pickers. Save
                // joins them back with Date + Time.
                var localDateTime = _deliveredResponse.Event.DateTime.ToLocalTime();
                DeliveredDate.Date = localDateTime.Date;
                DeliveredTime.Time = localDateTime.TimeOfDay;

                EventView.IsVisible = true;

                DeliveredAddressLabel.Text = _deliveredResponse.Summary.Address.ToAddressString();
                // Off-grid addresses get a missing-map placeholder instead of the map. Pins are
                // still added below.
                if (_deliveredResponse.Summary.Address.OffGrid)
                {
                    DeliveredMap.IsVisible = false;
                    DeliveredMapMissing.IsVisible = true;
                }
            });

            //Add Map Pins
            var latLng = _deliveredResponse.Summary.Location.GetLatLng();
            AddMapPin(latLng.Lat, latLng.Lng, _deliveredResponse.Summary.Location.GetLabel(), null);
            // The response must contain exactly one GetStopNotes link, or Single throws and the
            // spinner stays visible.
            await LoadNotesAndDisplay(_deliveredResponse.Links.Single(x => x.Rel.Equals("GetStopNotes")));
            await AddCurrentPositionToMap();

            Device.BeginInvokeOnMainThread(() => {
                // Hiding the spinner here is what allows Save to proceed.
                ActivityIndicator.IsVisible = false;
            });
        }

        private async Task LoadNotesAndDisplay(SitemapLink link)
        {
            // A null notes response leaves any notes already shown unchanged.
            var notesResponse = await OrderNotesService.FetchNotes(link);
            if (notesResponse == null)
            {
                return;
            }

            // The list is cleared and refilled on the UI thread. PropertiesChanged then refreshes
            // bindings that depend on it.
            await _viewModel.Notes.UIThreadClear();
            await _viewModel.Notes.UIThreadAddRange(notesResponse.Notes);

            _viewModel.PropertiesChanged();
        }

        private async Task AddCurrentPositionToMap()
        {
            var position = await _locationService.GetCurrentPosition();
            // A pin is only added when the lookup produced a location. A failed lookup is not
            // reported here, unlike in Save.
            position.Value(location =>
            {
                AddMapPin((float)location.Latitude, (float)location.Longitude, "Current Position", null);
            });
        }

        public void AddMapPin(float lat, float lng, string? label, string? address)
        {
            var position = new Xamarin.Forms.Maps.Position(lat, lng);
            var stopPin = new Xamarin.Forms.Maps.Pin
            {
                Type = Xamarin.Forms.Maps.PinType.Generic,
                Position = position,
                Label = label,
                Address = address
            };
            // Each added pin re-centers the map, so the view follows every pin as it arrives.
            Device.BeginInvokeOnMainThread(() =>
            {
                DeliveredMap.Pins.Add(stopPin);
                CenterMap();
            });
        }

        public void CenterMap()
        {
            // In this file CenterMap only runs right after a pin is added, so these lists are
            // never empty and Min/Max have values.
            var latList = new List<double>();
            var lonList = new List<double>();

            if (DeliveredMap.Pins != null)
            {
                foreach (var pin in DeliveredMap.Pins)
                {
                    latList.Add(pin.Position.Latitude);
                    lonList.Add(pin.Position.Longitude);
                }
            }

            var minLat = latList.Min();
            var maxLat = latList.Max();
            var minLon = lonList.Min();
            var maxLon = lonList.Max();

            // The center is the middle of the pins' bounding box. A stop at (40, -75) and the
            // driver at (42, -75) give a center of (41, -75).
            var centerlat = (minLat + maxLat) / 2;
            var centerlon = (minLon + maxLon) / 2;

            // The distance is measured between opposite corners of the bounding box and is shown
            // rounded to whole miles.
            var distance = GeoCodeCalc.CalcDistance(minLat, minLon, maxLat, maxLon, GeoCodeCalcMeasurement.Miles);
            DeliveredDistanceLabel.Text = $"{Math.Round(distance)} miles away";

            DeliveredMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(centerlat, centerlon), Xamarin.Forms.Maps.Distance.FromKilometers(distance)));
        }

    }
}
