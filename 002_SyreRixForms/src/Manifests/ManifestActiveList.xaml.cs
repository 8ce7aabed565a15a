/*
 * Shows the active manifests returned by a sitemap link, and opens a manifest page directly when
 * exactly one comes back. Appearing and pull-to-refresh both run LoadData, which queries the link,
 * caches the trips for tap lookup and stores their count on the home service. It then either opens
 * the single manifest, shows the list, or shows the empty label. Tapping a row finds the cached
 * manifest by ID and opens it through its "Manifest" link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.UIHelpers;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static SyreRix.Forms.Manifests.ManifestListItemModels;

namespace SyreRix.Forms.Manifests {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManifestActiveList : ContentPage {
		readonly SitemapLink _manifestsLink;
		/// <summary>
		/// Null until the first LoadData response arrives; OnTapped looks up tapped rows here.
		/// </summary>
		private IList<Manifest> _trips;
		private readonly IHomeService _homeService;

		public ManifestActiveList (SitemapLink manifestsLink) {
			InitializeComponent();
			Title = "Active Work";

			ManifestsListView.ItemTemplate = new DataTemplate(typeof(ManifestListCell));
			_manifestsLink = manifestsLink;

			_homeService = DependencyService.Get<IHomeService>();

			ManifestsListView.ItemTapped += OnTapped;
			// Errors from a pull-to-refresh reload go to ErrorHandler instead of being thrown.
			ManifestsListView.RefreshCommand = new Command(() => LoadData().FireAndForgetSafeAsync(new ErrorHandler()));

			ToolbarItems.Add( new ToolbarItem("Refresh", "ic_refresh_white.png", () => {
				// Does not reload this page itself; it only broadcasts "RefreshHome" to whatever
				// subscribes.
				MessagingCenter.Send(this, "RefreshHome");
			}));
		}

		protected override void OnAppearing() {
			base.OnAppearing();
			LocationWarning.Subscribe();
			LoadData().FireAndForgetSafeAsync(new ErrorHandler());
		}

		protected override void OnDisappearing() {
			base.OnDisappearing();
			LocationWarning.Unsubscribe();
		}

		private async Task LoadData() {
			try {
				await DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient().QueryAsync<ListView, ManifestsListResponse>(ManifestsListView, _manifestsLink, async response => {
					_trips = response.Trips;
					_homeService.ActiveManifestCount = response.Trips.Count;

					// With one trip the list and empty label are left untouched and the manifest
					// page is pushed instead.
					if (response.Trips.Count == 1) {
						await OpenManifest(response.Trips.First());
					}
					else if (response.Trips.Count > 1) {
						// Visibility and ItemsSource changes are posted to the main thread because
						// the response callback may run elsewhere.
						Device.BeginInvokeOnMainThread(() =>
						{
							ManifestsListView.ItemsSource = response.Trips;
							ManifestsListView.IsVisible = true;
							NoManifestsLabel.IsVisible = false;
						});
					}
					else {
						Device.BeginInvokeOnMainThread(() =>
						{
							NoManifestsLabel.IsVisible = true;
							ManifestsListView.IsVisible = false;
						});
					}


					// Runs after every branch, so the refresh spinner stops even when nothing is
					// shown.
					Device.BeginInvokeOnMainThread(() =>
					{
						ManifestsListView.IsRefreshing = false;
					});
				});
			}
			catch (Exception e) {
				UnhandledExceptionHandler.DisplayUIError(this, e);
			}
		}

		void OnTapped(object sender, ItemTappedEventArgs e) {
			if (e.Item == null) return;

			// Single throws if no cached trip, or more than one, has the tapped ID.
			var selectedManifest = _trips.Single(x => x.ID == ((Manifest) e.Item).ID);

			((ListView) sender).SelectedItem = null;
			OpenManifest(selectedManifest).FireAndForgetSafeAsync(new ErrorHandler());
		}

		private async Task OpenManifest(Manifest manifest) {
			// The page is built from the link whose Rel is "Manifest". The current navigation
			// stack is logged at debug level before the push on the main thread.
			await manifest.Links.SingleOrMaybe(x => x.Rel.Equals("Manifest"))
				.Value(async link => {
					var logger = DependencyService.Get<ILogManager>().GetLogger();

					var manifestPage = new ManifestPage(link);

					Device.BeginInvokeOnMainThread(async () =>
					{
						foreach (var nav in Navigation.NavigationStack) {
							logger.Debug($"{nav.Title} - {nav.GetType().Name}");
						}

						await Navigation.PushAsync(manifestPage);
					});
				});
		}
	}
}
