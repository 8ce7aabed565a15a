/*
 * Builds its layout in the constructor but fetches nothing until SetEventInfo supplies the link.
 * LoadData fetches the loaded view and then, on the main thread, adds for each bill of lading a
 * heading, a summary of the ordered values and rows of numeric entries, recording the entries in
 * _bolEntries. Save validates those entries and gets the position through
 * ArriveEventPage.PositionOrAlert. It then finds the Loaded command, posts every bill with its
 * entries parsed and converted back, and pops to the root. The position of each entry in its array
 * is all that ties the form to the posted fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.Behaviors;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using static SharedKernel.ManifestEventService;
using static SharedKernel.ManifestService.ManifestViewModel;

namespace SyreRix.Forms.Events
{
    /// <summary>
    /// Loading at a pickup: for each bill of lading the ordered values and entries for the actual
    /// pieces, weight and dimensions, shown in the bill's units and posted back in stored units.
    /// </summary>
    public class LoadedEventPage : ContentPage
    {
        private readonly IFileLogger _logger;
        private readonly ILocationService _locationService;
        private readonly IList<OrderViewModel> _orders;
        /// <summary>
        /// Null until SetEventInfo sets it; LoadData fetches with whatever it holds.
        /// </summary>
        private SitemapLink _link;
        /// <summary>
        /// Null until the fetch in LoadData completes; Save checks it before posting.
        /// </summary>
        private LoadedViewModel _loadedResponse;
        /// <summary>
        /// The actual-value entries of each bill of lading: pieces, weight, length, width, height.
        /// </summary>
        private readonly List<(LoadedViewModel.LoadedEventBillOfLading Bol, Entry[] Entries)> _bolEntries = new List<(LoadedViewModel.LoadedEventBillOfLading, Entry[])>();

        private readonly ActivityIndicator _activityIndicator = new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.CenterAndExpand };
        private readonly ScrollView _eventView = new ScrollView { IsVisible = false };
        private readonly Label _orderNumberLabel = new Label();
        private readonly StackLayout _bolLayout = new StackLayout();
        private readonly Label _errorText = new Label { TextColor = Color.Red, IsVisible = false };
        private readonly DatePicker _loadedDate = new DatePicker();
        private readonly TimePicker _loadedTime = new TimePicker();
        private readonly Editor _note = new Editor { HeightRequest = 100 };
        private readonly StackLayout _notes = new StackLayout();

        public LoadedEventPage(IList<OrderViewModel> orders)
        {
            _logger = DependencyService.Get<ILogManager>().GetLogger();
            _locationService = DependencyService.Get<ILocationService>();
            _orders = orders;

            Title = "Load";
            ToolbarItems.Add(new ToolbarItem("Confirm Loaded", null, () => Save().FireAndForgetSafeAsync(new ErrorHandler())));

            _eventView.Content = new StackLayout
            {
                Padding = 10,
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = "Order", FontAttributes = FontAttributes.Bold }, _orderNumberLabel } },
                    _bolLayout,
                    _errorText,
                    new Label { Text = "Loaded", FontAttributes = FontAttributes.Bold },
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _loadedDate, _loadedTime } },
                    new Label { Text = "Note", FontAttributes = FontAttributes.Bold },
                    _note,
                    _notes
                }
            };
            Content = new StackLayout { Children = { _activityIndicator, _eventView } };
        }

        /// <summary>
        /// Loading starts here, so the page stays locked until this is called.
        /// </summary>
        public void SetEventInfo(SitemapLink link)
        {
            _link = link;
            // Each call runs LoadData again. LoadData only appends to _bolEntries and _bolLayout,
            // so a second call adds a second set of rows and posts each bill twice.
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadData()
        {
            _loadedResponse = await FetchLoaded(_link);

            Device.BeginInvokeOnMainThread(() =>
            {
                _orderNumberLabel.Text = _loadedResponse.Summary.OrderNumber.ToString();

                // Display and posting units always come from the ordered values, even when the
                // entries start from the actual ones.
                foreach (var bol in _loadedResponse.Event.BOLs)
                {
                    // For example, an actual Pieces of 3 fills the entries from the actual values,
                    // while an actual Pieces of 0, or no actual at all, fills them from the
                    // ordered values.
                    var ordered = bol.Ordered;
                    // Entries start from the actual values once some were given, else from the
                    // ordered ones.
                    var start = bol.Actual != null && bol.Actual.Pieces > 0 ? bol.Actual : ordered;
                    var weightSymbol = UnitOfMeasureHelper.WeightSymbol(ordered.WeightUnit.ID);
                    var dimensionSymbol = UnitOfMeasureHelper.DimensionSymbol(ordered.DimensionUnit.ID);

                    // Save reads these same indexes back into Pieces, Weight, Length, Width and
                    // Height, and the rows below place them by index too, so reordering here means
                    // changing both places.
                    var entries = new[]
                    {
                        NumericEntry(start.Pieces),
                        NumericEntry(ConversionHelper.RoundWeightToUnit(start.Weight, ordered.WeightUnit.ID)),
                        NumericEntry(ConversionHelper.RoundDimensionToUnit(start.Length, ordered.DimensionUnit.ID)),
                        NumericEntry(ConversionHelper.RoundDimensionToUnit(start.Width, ordered.DimensionUnit.ID)),
                        NumericEntry(ConversionHelper.RoundDimensionToUnit(start.Height, ordered.DimensionUnit.ID)),
                    };
                    _bolEntries.Add((bol, entries));

                    _bolLayout.Children.Add(new Label { Text = $"BOL {bol.BillOfLadingNumber}", FontAttributes = FontAttributes.Bold });
                    // The summary reads "Ordered: <pieces> <piece type>, <weight> <weight symbol>,
                    // <L> x <W> x <H> <dimension symbol>"; a missing piece type leaves a blank.
                    _bolLayout.Children.Add(new Label
                    {
                        Text = $"Ordered: {ordered.Pieces} {ordered.PieceType?.Name}, " +
                               $"{ConversionHelper.RoundWeightToUnit(ordered.Weight, ordered.WeightUnit.ID)} {weightSymbol}, " +
                               $"{ConversionHelper.RoundDimensionToUnit(ordered.Length, ordered.DimensionUnit.ID)} x {ConversionHelper.RoundDimensionToUnit(ordered.Width, ordered.DimensionUnit.ID)} x {ConversionHelper.RoundDimensionToUnit(ordered.Height, ordered.DimensionUnit.ID)} {dimensionSymbol}"
                    });
                    _bolLayout.Children.Add(Row($"Pieces ({ordered.PieceType?.Name})", entries[0]));
                    _bolLayout.Children.Add(Row($"Weight ({weightSymbol})", entries[1]));
                    // Length, width and height share one row, in that order.
                    _bolLayout.Children.Add(Row($"L x W x H ({dimensionSymbol})", entries[2], entries[3], entries[4]));
                }

                // The time is shown in local time and split across the two pickers; Save adds them
                // back without converting to UTC.
                var localDateTime = _loadedResponse.Event.DateTime.ToLocalTime();
                _loadedDate.Date = localDateTime.Date;
                _loadedTime.Time = localDateTime.TimeOfDay;

                // Notes come with the loaded response rather than from a separate fetch, and
                // deleted ones are skipped.
                foreach (var note in _loadedResponse.Notes.Where(x => !x.IsDeleted))
                {
                    _notes.Children.Add(new Label { Text = note.NoteText, TextColor = Color.Red, FontAttributes = FontAttributes.Bold });
                }

                // Hiding the spinner also unlocks Save, which checks its visibility.
                _activityIndicator.IsVisible = false;
                _eventView.IsVisible = true;
            });
        }

        private static Entry NumericEntry(double value)
        {
            // The text uses the current culture's number format, the same one float.Parse uses
            // when Save reads it back.
            var entry = new Entry { Text = value.ToString(), Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand };
            // ValidateForm checks this behavior before Save parses the text.
            entry.Behaviors.Add(new NumericValidationBehavior());
            return entry;
        }

        private static View Row(string label, params Entry[] entries)
        {
            // The fixed-width caption keeps the entries of every row aligned.
            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { new Label { Text = label, WidthRequest = 120, VerticalOptions = LayoutOptions.Center } } };
            foreach (var entry in entries)
            {
                row.Children.Add(entry);
            }

            return row;
        }

        /// <summary>
        /// Every actual-value entry must hold a number; the first failing entry's error is shown.
        /// </summary>
        private bool ValidateForm()
        {
            // An entry fails when any BaseBehavior<Entry> on it reports invalid; an entry with no
            // such behavior passes.
            var invalid = _bolEntries.SelectMany(x => x.Entries)
                .Where(entry => !entry.Behaviors.OfType<BaseBehavior<Entry>>().All(x => x.GetIsValid(entry)))
                .ToArray();

            // With several invalid entries, only the first behavior of the first invalid entry
            // supplies the message. With none, the text is cleared and hidden.
            _errorText.Text = invalid.Any() ? invalid.First().Behaviors.OfType<BaseBehavior<Entry>>().First().GetErrorText(invalid.First()) : "";
            _errorText.IsVisible = invalid.Any();
            return !invalid.Any();
        }

        private async Task Save()
        {
            // Nothing is posted while the form is still loading.
            if (_activityIndicator.IsVisible || _loadedResponse == null)
            {
                return;
            }

            // Validation reads the entries and sets the error label, so it runs on the main
            // thread. A failure leaves the error shown and posts nothing.
            if (!await Device.InvokeOnMainThreadAsync(ValidateForm))
            {
                return;
            }

            var location = await ArriveEventPage.PositionOrAlert(this, _locationService, _logger);
            if (location == null)
            {
                return;
            }

            // Without a Loaded command, Save ends without posting and without telling the user.
            var command = _loadedResponse.Commands?.SingleOrDefault(x => x.Rel == "Loaded");
            if (command == null)
            {
                return;
            }

            // Entered values are in the bill's display units and are posted in the stored units.
            var commandModel = new LoadedCommand
            {
                DateTime = _loadedDate.Date + _loadedTime.Time,
                Note = _note.Text,
                VehicleLatLng = new LatLngViewModel((float)location.Latitude, (float)location.Longitude),
                BOLs = _bolEntries.Select(x => new LoadedCommand.ManifestStopLoadedBillOfLading
                {
                    BillOfLadingID = x.Bol.BillOfLadingID,
                    BOLReferenceNumber = x.Bol.BillOfLadingNumber,
                    Pieces = float.Parse(x.Entries[0].Text),
                    PieceUnit = x.Bol.Ordered.PieceType?.ID ?? 0,
                    Weight = (float)ConversionHelper.RoundWeightFromUnit(float.Parse(x.Entries[1].Text), x.Bol.Ordered.WeightUnit.ID),
                    WeightUnit = x.Bol.Ordered.WeightUnit.ID,
                    Length = (float)ConversionHelper.RoundDimensionFromUnit(float.Parse(x.Entries[2].Text), x.Bol.Ordered.DimensionUnit.ID),
                    Width = (float)ConversionHelper.RoundDimensionFromUnit(float.Parse(x.Entries[3].Text), x.Bol.Ordered.DimensionUnit.ID),
                    Height = (float)ConversionHelper.RoundDimensionFromUnit(float.Parse(x.Entries[4].Text), x.Bol.Ordered.DimensionUnit.ID),
                    DimensionUnit = x.Bol.Ordered.DimensionUnit.ID,
                }).ToList()
            };

            // The model above sends PieceUnit 0 when a bill has no piece type. Its float.Parse
            // calls depend on ValidateForm having passed for every entry.
            try
            {
                await SendLoaded(command, commandModel);
                // On success the page returns to the root page.
                await Device.InvokeOnMainThreadAsync(async () => { await Navigation.PopToRootAsync(); });
            }
            catch (Exception exception)
            {
                // On failure the page stays open with the entries as typed, so loading can be
                // confirmed again.
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }
    }
}
