/*
 * Shows one month of trips and an optional collapsible list of offers, and opens a manifest page
 * when a row in either list is tapped. The first appearance loads both lists. Pull-to-refresh, the
 * month arrows, the Today item and the refresh handler force a reload of both lists. The trips
 * query adds the month and year from _currentDateTime to the link. Responses arrive in async HTTP
 * callbacks, so every view change is posted to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static SyreRix.Forms.Manifests.ManifestListItemModels;
using SharedKernel.Extensions;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.UIHelpers;
using SyreRix.Core.SharedKernel.Extensions;
using Xamarin.Forms;
using System.Threading.Tasks;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Contracts;
using SharedKernel.GlobalModels;
using SyreRix.SharedKernel.Services;
using System.Globalization;

namespace SyreRix.Forms.Manifests
{
    public partial class ManifestsList : ContentPage
    {
        private readonly SitemapLink _link;

        /// <summary>
        /// When this has no value, offers are never queried and the offer frame is hidden.
        /// </summary>
        private readonly Maybe<SitemapLink> _offerLink;

        /// <summary>
        /// Called with the offer count after each offer load, so the owner can show that number.
        /// </summary>
        private readonly Action<int> _offerCountChanged;
        public List<Manifest> TripsItems { get; set; }

        public List<Manifest> Offers { get; set; } = new List<Manifest>();

        /// <summary>
        /// Set once a load finishes, so a later OnAppearing, such as returning from a manifest
        /// page, does not fetch again; forced loads ignore it.
        /// </summary>
        private bool _isLoaded;

        /// <summary>
        /// Always the first day of a month, so AddMonths(±1) never clamps the day: from the 1st of
        /// January, +1 gives the 1st of February, whereas the 31st of January would become the 28th
        /// and drift.
        /// </summary>
        private DateTime _currentDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

        public ManifestsList(SitemapLink link, Maybe<SitemapLink> offerLink, Action<int> offerCountChanged)
        {
            _link = link;
            _offerLink = offerLink;
            _offerCountChanged = offerCountChanged;

            InitializeComponent();
            Title = "Workload";
            InitializeManifestList();
        }

        private void InitializeManifestList()
        {

            ManifestsListView.ItemTemplate = new DataTemplate(typeof(ManifestListCell));
            ManifestsListView.ItemSelected += OnSelection;
            // Both lists refresh through the same forced load, so pulling either one refetches
            // trips and offers together.
            ManifestsListView.RefreshCommand = new Command(() => LoadData(force: true).FireAndForgetSafeAsync(new ErrorHandler()));
            ManifestsListView.IsPullToRefreshEnabled = true;

            OfferListView.ItemTemplate = new DataTemplate(typeof(OfferListCell));
            OfferListView.ItemSelected += OnOfferSelection;
            OfferListView.RefreshCommand = new Command(() => LoadData(force: true).FireAndForgetSafeAsync(new ErrorHandler()));
            OfferListView.IsPullToRefreshEnabled = true;

            PreviousMonthButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    // The label is updated before the load starts, so it shows the new month while
                    // the query runs.
                    _currentDateTime = _currentDateTime.AddMonths(-1);
                    SetMonthLabelText();
                    LoadData(force: true).FireAndForgetSafeAsync(new ErrorHandler());
                })
            });

            NextMonthButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    _currentDateTime = _currentDateTime.AddMonths(1);
                    SetMonthLabelText();
                    LoadData(force: true).FireAndForgetSafeAsync(new ErrorHandler());
                })
            });
            SetMonthLabelText();

            ToolbarItems.Add(new ToolbarItem(
                "Today",
                "calendar_day.png",
                () =>
                {
                    _currentDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                    SetMonthLabelText();
                    LoadData(force: true).FireAndForgetSafeAsync(new ErrorHandler());
                }));
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Not forced, so this fetches only until the first load has completed.
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());

            // refresh warning
            LocationWarning.Subscribe();
            LocationWarning.RenderWarning().FireAndForgetSafeAsync(new ErrorHandler());
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            LocationWarning.Unsubscribe();
        }

        private async Task LoadData(bool force = false)
        {
            if (_isLoaded && !force)
                return;

            var httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();

            // A null link skips the trips query; offers still load and _isLoaded is still set.
            if (_link != null)
            {
                ShowList();
                // The copy stops the query string from piling up on the shared _link, so each load
                // builds the Href plus ?month=M&year=Y from the original.
                var clone = _link.Copy();
                clone.Href = $"{clone.Href}?month={_currentDateTime.Month}&year={_currentDateTime.Year}";
                await httpClient.QueryAsync<ListView, ManifestsListResponse>(ManifestsListView, clone, ResponseHandler);
            }

            // A new list per load, so refreshes and overlapping loads do not duplicate offers; it
            // replaces Offers, and the list's items, once its query finishes.
            var offers = new List<Manifest>();
            // The first delegate runs when an offer link is present, the second when it is absent.
            await _offerLink.Value(async x =>
                {
                    await httpClient.QueryAsync<ListView, ManifestsListResponse>(OfferListView, x, async response =>
                    {
                        offers.AddRange(response.Trips);
                    });

                    // Posted after the query has been awaited, so offers already holds every trip
                    // the handler received.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Offers = offers;
                        _offerCountChanged(Offers.Count);
                        OfferFrame.IsVisible = Offers.Any();
                        OfferListView.ItemsSource = Offers;
                        // Recalculates the expander's size for the new number of rows.
                        OfferExpander.ForceUpdateSize();
                    });
                },
                () =>
                {
                    Device.InvokeOnMainThreadAsync(() => { OfferFrame.IsVisible = false; });
                    return Task.CompletedTask;
                });

            _isLoaded = true;
        }

        /// <summary>
        /// Keeps the trips for the selection lookup. ShowList has already run before the query, so
        /// a non-empty reply leaves the list visible.
        /// </summary>
        private Task ResponseHandler(ManifestsListResponse response)
        {
            TripsItems = response.Trips;
            Device.BeginInvokeOnMainThread(() => ManifestsListView.ItemsSource = response.Trips);
            if (response.Trips.Count == 0)
                ShowEmptyListLabel();
            return Task.CompletedTask;
        }

        private void OnOfferSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;

            // Looks the row up again by ID; Single throws if there is no match or more than one.
            // Clearing the selection lets the same row be tapped again, because ItemSelected fires
            // only on a change.
            var item = Offers.Single(x => x.ID == ((Manifest)e.SelectedItem).ID);
            ((ListView)sender).SelectedItem = null;

            OpenManifest(item);
        }

        private void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;

            // Same lookup as for offers, but against the trips of the most recent response.
            var item = TripsItems.Single(x => x.ID == ((Manifest)e.SelectedItem).ID);
            ((ListView)sender).SelectedItem = null;

            OpenManifest(item);
        }

        private void OpenManifest(Manifest manifest)
        {
            // Only a link whose Rel is exactly "Manifest" opens a page; without one the tap does
            // nothing.
            manifest.Links.SingleOrMaybe(x => x.Rel.Equals("Manifest")).Value(link =>
            {
                var logger = DependencyService.Get<ILogManager>().GetLogger();
                var manifestPage = new ManifestPage(link);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Logs the title and type of each page on the stack before pushing the new
                    // page.
                    foreach (var p in Navigation.NavigationStack)
                    {
                        logger.Debug($"{p.Title} - {p.GetType().Name}");
                    }
                    await Navigation.PushAsync(manifestPage);
                });
            });
        }

        private void SetMonthLabelText()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // The invariant culture gives English month names whatever the device culture.
                MonthLabel.Text = $"{_currentDateTime.ToString("MMMM", CultureInfo.InvariantCulture)} - {_currentDateTime.Year}";
            });
        }

        private void ShowList()
        {
            Device.BeginInvokeOnMainThread(() =>
           {
               ManifestsListView.IsVisible = true;
               ManifestsListEmptyView.IsVisible = false;
           });

        }

        private void ShowEmptyListLabel()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ManifestsListView.IsVisible = false;
                ManifestsListEmptyView.IsVisible = true;
            });
        }

        private async void Refresh_OnClicked(object sender, EventArgs e)
        {
            try
            {
                // An async void handler's exceptions cannot reach a caller, so they are caught
                // here and shown on the page.
                await LoadData(true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }
    }
}
