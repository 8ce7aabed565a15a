/*
 * Builds the page in the constructor with a spinner above a hidden form and starts LoadData at
 * once. LoadData fetches the arrive view from the link, then the stop notes when a GetStopNotes
 * link exists, and fills the form on the main thread before swapping the spinner for the form.
 * Save runs from the toolbar and needs three things: the loaded response, the device position from
 * PositionOrAlert and an Arrive command. It then posts the picked time, reason late, note and
 * position, and returns to the root page. LoadedEventPage also uses PositionOrAlert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using static SharedKernel.ManifestEventService;
using static SharedKernel.ManifestService.ManifestViewModel;
using static SharedKernel.ViewModels.ReferenceNumberViewModels;

namespace SyreRix.Forms.Events
{
    /// <summary>
    /// Arrival at a stop, loaded from its GetArrive link: arrival time, reason late when the server
    /// flags the stop late, note; confirming posts the arrival with the vehicle position.
    /// </summary>
    public class ArriveEventPage : ContentPage
    {
        private readonly IFileLogger _logger;
        private readonly ILocationService _locationService;
        /// <summary>
        /// May be null; it is only used to find the order whose reference numbers are shown.
        /// </summary>
        private readonly IList<OrderViewModel> _orders;
        private readonly SitemapLink _link;
        /// <summary>
        /// Null until the fetch in LoadData completes; Save checks it before posting.
        /// </summary>
        private ArriveViewModel _arriveResponse;

        private readonly ActivityIndicator _activityIndicator = new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.CenterAndExpand };
        private readonly ScrollView _eventView = new ScrollView { IsVisible = false };
        private readonly Label _orderNumberLabel = new Label();
        private readonly StackLayout _referenceNumberLayout = new StackLayout { IsVisible = false };
        private readonly Label _addressLabel = new Label();
        private readonly DatePicker _arrivedDate = new DatePicker();
        private readonly TimePicker _arrivedTime = new TimePicker();
        private readonly Label _reasonLateLabel = new Label { Text = "Reason Late", FontAttributes = FontAttributes.Bold, IsVisible = false };
        private readonly Picker _reasonLate = new Picker { Title = "Reason Late", ItemDisplayBinding = new Binding("Name"), IsVisible = false };
        private readonly Editor _note = new Editor { HeightRequest = 100 };
        private readonly StackLayout _notes = new StackLayout();

        public ArriveEventPage(IList<OrderViewModel> orders, SitemapLink link)
        {
            _logger = DependencyService.Get<ILogManager>().GetLogger();
            _locationService = DependencyService.Get<ILocationService>();
            _orders = orders;
            _link = link;

            Title = "Arrive";
            // Each tap starts Save without awaiting it, handing its task to FireAndForgetSafeAsync
            // with a new ErrorHandler.
            ToolbarItems.Add(new ToolbarItem("Confirm Arrival", null, () => Save().FireAndForgetSafeAsync(new ErrorHandler())));

            _eventView.Content = new StackLayout
            {
                Padding = 10,
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = "Order", FontAttributes = FontAttributes.Bold }, _orderNumberLabel } },
                    _referenceNumberLayout,
                    _addressLabel,
                    new Label { Text = "Arrived", FontAttributes = FontAttributes.Bold },
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _arrivedDate, _arrivedTime } },
                    _reasonLateLabel,
                    _reasonLate,
                    new Label { Text = "Note", FontAttributes = FontAttributes.Bold },
                    _note,
                    _notes
                }
            };
            Content = new StackLayout { Children = { _activityIndicator, _eventView } };

            // Loading starts as soon as the page is constructed, and the form stays hidden until
            // it finishes.
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadData()
        {
            _arriveResponse = await FetchArrive(_link);
            var notesLink = _arriveResponse.Links.FirstOrDefault(x => x.Rel == "GetStopNotes");
            // Without the link, or when the fetch returns null, notes stays null and no notes are
            // listed.
            var notes = notesLink == null ? null : (await OrderNotesService.FetchNotes(notesLink))?.Notes;

            Device.BeginInvokeOnMainThread(() =>
            {
                var summary = _arriveResponse.Summary;
                _orderNumberLabel.Text = summary.OrderNumber.ToString();

                // Orders are matched by order number. With no orders or no match, the reference
                // number section stays hidden.
                var order = _orders?.SingleOrDefault(x => x.OrderNumber == summary.OrderNumber);
                _referenceNumberLayout.IsVisible = order != null && order.ReferenceNumbers.Any();
                foreach (var referenceNumber in order?.ReferenceNumbers.ToArray() ?? new ReferenceNumberViewModel[0])
                {
                    // Each line is the type name, a space, then the number; for example, type "PO"
                    // and number 4471 give "PO 4471". A missing type leaves a leading space.
                    _referenceNumberLayout.Children.Add(new Label { Text = $"{referenceNumber.ReferenceNumberType?.Name} {referenceNumber.ReferenceNumber}" });
                }

                _addressLabel.Text = summary.Address?.ToAddressString();

                // As on the delivery page, the event time is shown in local time and split across
                // the two pickers, which Save adds back together.
                var localDateTime = _arriveResponse.Event.DateTime.ToLocalTime();
                _arrivedDate.Date = localDateTime.Date;
                _arrivedTime.Time = localDateTime.TimeOfDay;

                // Only an explicit true flag shows the reason late controls. A missing ReasonsLate
                // hides them and leaves the picker without items.
                var late = _arriveResponse.ReasonsLate?.Flag == true;
                _reasonLate.ItemsSource = _arriveResponse.ReasonsLate?.Options.ToList();
                _reasonLateLabel.IsVisible = late;
                _reasonLate.IsVisible = late;

                foreach (var note in notes?.Where(x => !x.IsDeleted) ?? new NotesResponse.Note[0])
                {
                    _notes.Children.Add(new Label { Text = note.NoteText, TextColor = Color.Red, FontAttributes = FontAttributes.Bold });
                }

                // Hiding the spinner also unlocks Save, which checks its visibility.
                _activityIndicator.IsVisible = false;
                _eventView.IsVisible = true;
            });
        }

        /// <summary>
        /// The device's position for an event post; without one the error is logged under the
        /// page's name, the page shows the position alert and null is returned.
        /// </summary>
        internal static async Task<Location> PositionOrAlert(Page page, ILocationService locationService, IFileLogger logger)
        {
            // Only PositionException is caught; any other failure from GetCurrentPosition reaches
            // the caller. For LoadedEventPage, the logged line begins
            // "LoadedEventPage:Confirm:PositionError:".
            try
            {
                return (await locationService.GetCurrentPosition()).GetOrThrow(new PositionException());
            }
            catch (PositionException exception)
            {
                logger.Fatal(page.GetType().Name + ":Confirm:PositionError:" + exception.Message);
                // The alert is queued on the main thread and not awaited, so null is returned
                // before the user dismisses it.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await page.DisplayAlert("Position Error", "Circle Mobile could not get your position.", "Dismiss");
                });
                return null;
            }
        }

        private async Task Save()
        {
            // Nothing is posted while the arrival form is still loading.
            if (_activityIndicator.IsVisible || _arriveResponse == null)
            {
                return;
            }

            var location = await PositionOrAlert(this, _locationService, _logger);
            if (location == null)
            {
                return;
            }

            // Without an Arrive command, Save ends without posting and without telling the user.
            var command = _arriveResponse.Commands?.SingleOrDefault(x => x.Rel == "Arrive");
            if (command == null)
            {
                return;
            }

            // DateTime is the picked day at midnight plus the picked time of day; for example,
            // 14:30 on the time picker gives the picked day at 14:30 local time, which is not
            // converted to UTC here. ReasonLate is sent only while the picker is visible, and is
            // null when nothing is picked. The coordinates are narrowed to float.
            var commandModel = new ArriveCommandModel
            {
                DateTime = _arrivedDate.Date + _arrivedTime.Time,
                ReasonLate = _reasonLate.IsVisible ? (_reasonLate.SelectedItem as IDNameViewModel)?.ID : null,
                Note = _note.Text,
                VehicleLatLng = new LatLngViewModel((float)location.Latitude, (float)location.Longitude)
            };

            try
            {
                await SendArrive(command, commandModel);
                // Back to the root, whose manifest is loaded again and shows the stop arrived.
                await Device.InvokeOnMainThreadAsync(async () => { await Navigation.PopToRootAsync(); });
            }
            catch (Exception exception)
            {
                // On failure the page stays open with the form as entered, so the arrival can be
                // confirmed again.
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }
    }
}
