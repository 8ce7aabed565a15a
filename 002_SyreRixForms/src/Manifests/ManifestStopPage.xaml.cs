/*
 * Shows one manifest stop: its title, address and map pin, time window, contact phone numbers,
 * order reference numbers, bills of lading and notes, plus toolbar actions for arrive, delivered,
 * load and upload. The caller builds the page with the orders list, hands over the manifest and
 * its links through SetManifest and SetManifestLinks, and passes the stop through SetStop. SetStop
 * starts LoadData without waiting; LoadData fetches the stop and fills the controls. OnAppearing
 * reads _manifestLinks to build the event toolbar items, so SetManifestLinks must run before the
 * page appears. OnAppearing also fetches the home links that decide whether the map and gas icons
 * show, and tapping those icons asks for confirmation before opening an external map at the stop
 * address.
 */
using SharedKernel.Extensions;
using SharedKernel.ManifestService;
using static SharedKernel.ManifestService.ManifestViewModel;
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using static SyreRix.Core.Orders.Shared.GetOrderStop;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Services;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using Serilog;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace SyreRix.Forms.Manifests
{
    public partial class ManifestStopPage : ContentPage
    {
        /// <summary>
        /// LoadData matches the fetched stop's order number against these orders, and each event
        /// page opened from the toolbar receives the same list.
        /// </summary>
        private readonly IList<OrderViewModel> _orders;
        private ManifestStopViewModel _stop;
        /// <summary>
        /// Set only when LoadData's fetch completes; the map and gas tap handlers read the stop
        /// address from it.
        /// </summary>
        private GetOrderStop.ViewModel _stopResponse;
        private ManifestStopPageViewModel _viewModel;
        private IList<SitemapLink> _manifestLinks;
        private IDNameViewModel _manifest;
        private IHomeService _homeService;
        /// <summary>
        /// Filled in OnAppearing from the home links; they decide both icon visibility and what the
        /// tap handlers do.
        /// </summary>
        private Maybe<SitemapLink> _trimbleMapsLink;
        private Maybe<SitemapLink> _defaultMapsAppLink;

        public ManifestStopPage(IList<OrderViewModel> orders)
        {
            _orders = orders;

            InitializeComponent();
            // The toolbar starts empty; AddToolbarLinks and LoadData add items later.
            ToolbarItems.Clear();
            _homeService = DependencyService.Get<IHomeService>();

            // One recognizer serves both the address and the map icon, so tapping either does the
            // same thing.
            var mapTapGestureListener = new TapGestureRecognizer();
            mapTapGestureListener.Tapped += (s, e) =>
            {
                // Does nothing without a DefaultMapsApp link; otherwise it shows the link's Warn
                // text and opens the map only when the user picks OK.
                _defaultMapsAppLink.Value(async x =>
                {
                    var answer = await DisplayAlert("Confirm", x.Warn, "OK", "Cancel");

                    if (answer)
                        await OpenExternalApp.LaunchMap(_stopResponse.Stop.Address);
                });
            };
            AddressClickable.GestureRecognizers.Add(mapTapGestureListener);
            MapIcon.GestureRecognizers.Add(mapTapGestureListener);

            var gasTapGestureListener = new TapGestureRecognizer();
            gasTapGestureListener.Tapped += (s, e) =>
            {
                // Same flow as the map tap, but it uses the TrimbleMaps link and passes that link
                // on to the launcher.
                _trimbleMapsLink.Value(async x =>
                {
                    var answer = await DisplayAlert("Confirm", x.Warn, "OK", "Cancel");

                    if (answer)
                        await OpenExternalApp.LaunchTrimbleMaps(_stopResponse.Stop.Address, x);
                });
            };
            GasIcon.GestureRecognizers.Add(gasTapGestureListener);
        }

        /// <summary>
        /// Exceptions are caught here and shown through UnhandledExceptionHandler.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // Needs _manifestLinks, so SetManifestLinks has to be called before the page is
                // shown.
                AddToolbarLinks(_manifestLinks);

                // Home is fetched each time the page appears, so icon visibility follows the
                // current links.
                var homeResponse = await _homeService.FetchHome();

                _trimbleMapsLink = homeResponse.Links.SingleOrMaybe(x => x.Rel == "TrimbleMaps");
                // The gas icon is visible only when a TrimbleMaps link exists.
                _trimbleMapsLink.Value(x => GasIcon.IsVisible = true,
                                       () => GasIcon.IsVisible = false);

                _defaultMapsAppLink = homeResponse.Links.SingleOrMaybe(x => x.Rel == "DefaultMapsApp");
                _defaultMapsAppLink.Value(x => MapIcon.IsVisible = true,
                                     () => MapIcon.IsVisible = false);
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }

        public void SetStop(ManifestStopViewModel stop)
        {
            // Skips empty parts: an EventType of "Pickup" and a location named "Dock 4" give
            // "Pickup - Dock 4", while an empty EventType gives just "Dock 4". LoadData reuses
            // Title as the map pin label.
            Title = string.Join(" - ", new[] { stop.EventType, stop.Location.Name }
                .Where(x => !string.IsNullOrEmpty(x)));

            _stop = stop;
            // LoadData is not awaited, so SetStop returns before the data shows; any failure goes
            // to the ErrorHandler.
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        public void SetManifest(IDNameViewModel manifest)
        {
            _manifest = manifest;
        }

        public void SetManifestLinks(IList<SitemapLink> links)
        {
            _manifestLinks = links;
        }

        private async Task LoadData()
        {
            // The spinner stays visible until the end of a successful load.
            ActivityIndicator.IsVisible = true;
            // Single throws unless the stop has exactly one GetStop link.
            _stopResponse = await ManifestService.FetchManifestStop(_stop.Links.Where(x => x.Rel.Equals("GetStop")).Single());
            _viewModel = new ManifestStopPageViewModel { Stop = _stopResponse };
            BindingContext = _viewModel;

            // Yields null when no order matches, which hides the reference numbers;
            // SingleOrDefault throws if two orders share the number.
            var order = _orders.SingleOrDefault(x => x.OrderNumber == _stopResponse.OrderNumber);

            if (order != null && order.ReferenceNumbers.Any())
            {
                ReferenceNumberLayout.IsVisible = true;
                BindableLayout.SetItemsSource(ReferenceNumberLayout, order.ReferenceNumbers);
            }
            else
            {
                ReferenceNumberLayout.IsVisible = false;
            }

            var uploadLink = _stopResponse.Links.Where(x => x.Rel == "GetUploadDocument").FirstOrDefault();

            if (uploadLink != null)
            {
                // Replaces the item a previous load added.
                ToolbarItems.RemoveByName("Upload Document");
                // A secondary item that opens the upload page with this stop's upload link and the
                // manifest set by SetManifest.
                ToolbarItems.Add(new ToolbarItem("Upload Document", "ic_file_upload_white.png",
                                    () =>
                                    {
                                        var page = new UploadManifestDocumentPage();
                                        page.SetLink(uploadLink);
                                        page.SetManifest(_manifest);

                                        Navigation.PushAsync(page);
                                    }, ToolbarItemOrder.Secondary));
            }
            else
            {
                ToolbarItems.RemoveByName("Upload Document");
            }

            if (_stopResponse.Stop.Contact != null)
            {
                // Runs only when the contact has a GetCustomerContact link, and it is awaited so
                // the contact's fields are set before the address and map are filled.
                await _stopResponse.Stop.Contact.Links.SingleOrMaybe(x => x.Rel == "GetCustomerContact").Value(async link =>
                {
                    var contactResponse = await CustomerService.FetchContact(link);

                    _viewModel.Contact = contactResponse;

                    // The number is parsed with US as the default region and shown in national
                    // format, e.g. "5551234567" becomes "(555) 123-4567". If parsing fails, the
                    // error is logged, ContactPhoneNumber is left unset and the labels stay
                    // visible.
                    if (!string.IsNullOrWhiteSpace(contactResponse?.Contact.Phone.PhoneNumber))
                    {
                        PhoneNumberLayout.IsVisible = true;
                        PhoneNumberLabel.IsVisible = true;
                        var phoneUtil = PhoneNumbers.PhoneNumberUtil.GetInstance();
                        try
                        {
                            var number = phoneUtil.Parse(contactResponse.Contact.Phone.PhoneNumber, "US");
                            _viewModel.ContactPhoneNumber = phoneUtil.Format(number, PhoneNumbers.PhoneNumberFormat.NATIONAL);
                        }
                        catch (PhoneNumbers.NumberParseException ex)
                        {
                            Log.Logger.Error(ex, "Could not parse phone number.");
                        }
                    }

                    // The extension is shown as the raw text, without parsing.
                    if (!string.IsNullOrWhiteSpace(contactResponse?.Contact.Phone.PhoneExt))
                    {
                        PhoneExtLabel.IsVisible = true;
                        PhoneExtValueLabel.IsVisible = true;
                        PhoneExtValueLabel.Text = contactResponse.Contact.Phone.PhoneExt;
                    }

                    // The cell number uses the same US parsing and national format as the main
                    // phone.
                    if (!string.IsNullOrWhiteSpace(contactResponse?.Contact.Phone.CellPhone1))
                    {
                        StopContactCellLayout.IsVisible = true;
                        var phoneUtil = PhoneNumbers.PhoneNumberUtil.GetInstance();
                        try
                        {
                            var number = phoneUtil.Parse(contactResponse.Contact.Phone.CellPhone1, "US");
                            _viewModel.ContactCellNumber = phoneUtil.Format(number, PhoneNumbers.PhoneNumberFormat.NATIONAL);
                        }
                        catch (PhoneNumbers.NumberParseException ex)
                        {
                            Log.Logger.Error(ex, "Could not parse cell number.");
                        }
                    }
                });
            }

            AddressLine1Label.Text = _stopResponse.Stop.Address.ToAddressString();
            AddressLine2Label.IsVisible = !string.IsNullOrWhiteSpace(_stopResponse.Stop.Address.AddressLine2);
            AddressLine3Label.IsVisible = !string.IsNullOrWhiteSpace(_stopResponse.Stop.Address.AddressLine3);

            // An off-grid address swaps the map for the missing-map view, but a pin is still
            // placed below.
            if (_stopResponse.Stop.Address.OffGrid)
            {
                StopMap.IsVisible = false;
                MapMissing.IsVisible = true;
            }

            SetMapPosition(_stopResponse.Stop.Address.Lat, _stopResponse.Stop.Address.Lng, Title, _stopResponse.Stop.Address.ToAddressString());

            // A label is hidden when its time is null. Times are formatted in the timezone of the
            // stop passed to SetStop, not the fetched one.
            StopEarliestLabel.IsVisible = _stopResponse.Stop.Earliest != null;
            StopLatestLabel.IsVisible = _stopResponse.Stop.Latest != null;
            StopEarliestLabel.Text = $"Earliest {_stopResponse.Stop.Earliest?.FormatLocal(_stop.Location.Timezone)}";
            StopLatestLabel.Text = $"Latest {_stopResponse.Stop.Latest?.FormatLocal(_stop.Location.Timezone)}";
            StopContactLabel.IsVisible = _stopResponse.Stop.Contact != null;

            // Each row uses actual values once the item is picked up and planned values otherwise;
            // e.g. IsPickedUp with ActualPieces 3 and piece type "Pallet" gives "3 Pallet".
            // Weights and dimensions are rounded for their unit and followed by the unit symbol.
            BillOfLadings.ItemsSource = _stopResponse.BOL.Select(x => new
            {
                Reference = x.BOLReferenceNumber,
                Items = $"{(x.IsPickedUp ? x.ActualPieces : x.Pieces).ToString()} {x.PieceType.Name}",
                Weight = $"{ConversionHelper.RoundWeightToUnit(x.IsPickedUp ? x.ActualWeight : x.Weight, x.WeightUnit.ID)} {UnitOfMeasureHelper.WeightSymbol(x.WeightUnit.ID)}",
                Size = $"{ConversionHelper.RoundDimensionToUnit(x.IsPickedUp ? x.ActualLength : x.Length, x.DimensionUnit.ID)}" +
                        $" x {ConversionHelper.RoundDimensionToUnit(x.IsPickedUp ? x.ActualWidth : x.Width, x.DimensionUnit.ID)}" +
                        $" x {ConversionHelper.RoundDimensionToUnit(x.IsPickedUp ? x.ActualHeight : x.Height, x.DimensionUnit.ID)}" +
                        $" {UnitOfMeasureHelper.DimensionSymbol(x.DimensionUnit.ID)}"
            });
            // Row height times row count, plus one per row; e.g. RowHeight 40 with 3 bills gives
            // 123.
            BillOfLadings.HeightRequest = BillOfLadings.RowHeight * _stopResponse.BOL.Count() + _stopResponse.BOL.Count();

            // set selected item to null so there will be no highlight when the page is navigated to from another page
            BillOfLadings.ItemSelected -= OnBillOfLadingSelection;
            // Removing before adding keeps a single subscription when LoadData runs again.
            BillOfLadings.ItemSelected += OnBillOfLadingSelection;

            // Notes are rebuilt on each load. A note is skipped only when IsDeleted is true, so a
            // null flag still shows it.
            Notes.Children.Clear();
            foreach (var note in _stopResponse.Stop.Notes.Where(x => x.IsDeleted != true))
            {
                // Each note is a 10-wide color strip, transparent when the note has no color, next
                // to bold red wrapped text.
                var stack = new StackLayout { Orientation = StackOrientation.Horizontal };
                stack.Children.Add(new BoxView
                {
                    BackgroundColor = string.IsNullOrWhiteSpace(note.NoteColor) ? Color.Transparent : Color.FromHex(note.NoteColor),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = 10
                });
                stack.Children.Add(new Label
                {
                    Text = note.NoteText,
                    LineBreakMode = LineBreakMode.WordWrap,
                    TextColor = Color.Red,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                });
                Notes.Children.Add(stack);
            }

            // Collapses the points-of-interest area, so it takes no space.
            PointsOfInterest.HeightRequest = 0;

            // Reached only when every step above succeeds; after an exception, the spinner stays
            // and the event view stays hidden.
            ActivityIndicator.IsVisible = false;
            EventView.IsVisible = true;
        }

        /// <summary>
        /// Clearing the selection raises ItemSelected again with null, and this handler then sets
        /// null again, which changes nothing.
        /// </summary>
        private void OnBillOfLadingSelection(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
        }

        public void SetMapPosition(float lat, float lng, string label, string address)
        {
            var position = new Position(lat, lng);

            var pin = new Pin
            {
                Type = PinType.Generic,
                Position = position,
                Label = label,
                Address = address
            };

            StopMap.Pins.Add(pin);
            // Centers the map on the stop with a 0.2-mile radius.
            StopMap.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromMiles(0.2)));
        }

        public void SetPhoneClickHandler(string phoneNumber, string phoneExt, bool hasExtension)
        {
            var tapGestureListener = new TapGestureRecognizer();
            tapGestureListener.Tapped += (s, e) =>
            {
                // The comma separates number and extension in the dial string, e.g. "5551234567"
                // with "12" gives "tel:5551234567,12".
                var telLink = "tel:" + phoneNumber;

                if (hasExtension)
                {
                    telLink += "," + phoneExt;
                }

                Device.OpenUri(new Uri(telLink));
            };
            PhoneNumberLabel.GestureRecognizers.Add(tapGestureListener);
        }

        /// <summary>
        /// For each of the three rels, a present link adds or updates the named toolbar item and a
        /// missing link removes it, so the toolbar follows the current link list.
        /// </summary>
        public void AddToolbarLinks(IList<SitemapLink> links)
        {
            var arriveLink = links.Where(x => x.Rel == "GetArrive").FirstOrDefault();
            if (arriveLink != null)
            {
                ToolbarItems.AddOrUpdate(new ToolbarItem("Arrive", null, () =>
                {
                    // The arrive page gets its link through the constructor, while the delivered
                    // and load pages get theirs through SetEventInfo.
                    var page = new Events.ArriveEventPage(_orders, arriveLink);
                    Navigation.PushAsync(page);
                }));
            }
            else
            {
                ToolbarItems.RemoveByName("Arrive");
            }

            // A GetEmpty link drives the "Delivered" item.
            var deliveredLink = links.Where(x => x.Rel == "GetEmpty").FirstOrDefault();
            if (deliveredLink != null)
            {
                ToolbarItems.AddOrUpdate(new ToolbarItem("Delivered", null, () =>
                {
                    var page = new Events.DeliveredEventPage(_orders);
                    page.SetEventInfo(deliveredLink);
                    Navigation.PushAsync(page);
                }));
            }
            else
            {
                ToolbarItems.RemoveByName("Delivered");
            }

            // A GetLoad link drives the "Load" item.
            var loadedLink = links.Where(x => x.Rel == "GetLoad").FirstOrDefault();
            if (loadedLink != null)
            {
                ToolbarItems.AddOrUpdate(new ToolbarItem("Load", null, () =>
                {
                    var page = new Events.LoadedEventPage(_orders);
                    page.SetEventInfo(loadedLink);

                    Navigation.PushAsync(page);
                }));
            }
            else
            {
                ToolbarItems.RemoveByName("Load");
            }
        }
    }
}
