/*
 * Each time the page appears it fetches the home data through IHomeService, keeps only the
 * carriers that offer a GetDriver link, and binds them to a list of text cells showing each
 * carrier name. Picking a row clears the selection and pushes MyProfilePage for that carrier.
 * Fetch failures are shown on this page through UnhandledExceptionHandler.DisplayUIError.
 */
using System;
using System.Linq;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.Extensions;
using Xamarin.Forms;

namespace SyreRix.Forms
{
    /// <summary>
    /// Profile tab for a user with several drivers: the carriers that have a GetDriver link, each
    /// opening that driver's profile.
    /// </summary>
    public class DriverListPage : ContentPage
    {
        private readonly IHomeService _homeService;
        private readonly ListView _driversListView = new ListView();

        public DriverListPage()
        {
            _homeService = DependencyService.Get<IHomeService>();
            Title = "Drivers";

            _driversListView.ItemTemplate = new DataTemplate(typeof(TextCell));
            _driversListView.ItemTemplate.SetBinding(TextCell.TextProperty, nameof(CarrierInfoViewModel.CarrierName));
            _driversListView.ItemSelected += OnSelection;
            Content = _driversListView;
        }

        /// <summary>
        /// This is an async void override, so every exception must be caught inside it, which the
        /// try below does. The list is refetched on every appearance, not only the first.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var home = await _homeService.FetchHome();
                var carriers = home.Carriers.Where(x => x.Links.Any(l => l.Rel == "GetDriver")).ToList();
                // The list is bound on the main thread, whatever thread the fetch resumed on.
                Device.BeginInvokeOnMainThread(() => _driversListView.ItemsSource = carriers);
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }

        private void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection raises this again with null.
            if (e.SelectedItem == null)
            {
                return;
            }

            var carrier = (CarrierInfoViewModel)e.SelectedItem;
            // Clearing the selection lets the same carrier be picked again later.
            _driversListView.SelectedItem = null;
            // The push is not awaited; its task is handed to FireAndForgetSafeAsync with a new
            // ErrorHandler.
            Navigation.PushAsync(new MyProfilePage(carrier)).FireAndForgetSafeAsync(new ErrorHandler());
        }
    }
}
