/*
 * Centers a map on the device's current position and offers two map shortcuts, each shown only
 * when the home resource carries the matching link. It also sends a position update through the
 * command passed in. OnAppearing fetches home, stores the "TrimbleMaps" and "DefaultMapsApp" links
 * and sets the visibility of GasIcon and MapIcon. It then subscribes the location warning and
 * records the position. Icon taps read those stored links and the last saved position. Because the
 * awaits use ConfigureAwait(false), every UI change is sent to the main thread explicitly.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms
{
    public partial class PositionPage : ContentPage
    {
        readonly SitemapCommand _positionUpdateCommand;
        /// <summary>
        /// Holds default coordinates (0, 0) until ShowUserPositionAsync obtains a position, and an
        /// icon tapped before that uses them.
        /// </summary>
        Position _currentPosition;
        Maybe<SitemapLink> _trimbleMapsLink;
        Maybe<SitemapLink> _defaultMapsAppLink;
        private readonly IHomeService _homeService;

        public PositionPage(SitemapCommand positionUpdateCommand)
        {
            _positionUpdateCommand = positionUpdateCommand;
            InitializeComponent();
            _homeService = DependencyService.Get<IHomeService>();

            var mapIconTap = new TapGestureRecognizer();
            mapIconTap.Tapped += (s, e) => {
                // Acts only when the link is present, and asks for confirmation using the link's
                // Warn text.
                _defaultMapsAppLink.Value(async (SitemapLink x) => {
                    await Device.InvokeOnMainThreadAsync(async () => {
                        var confirmOpen = await DisplayAlert("Confirm", x.Warn, "OK", "Cancel");
                        if (confirmOpen)
                        {
                            // Invariant formatting keeps '.' as the decimal separator, giving an
                            // address such as "45.5,-122.6" whatever the device culture.
                            await OpenExternalApp.LaunchMap(FormattableString.Invariant($"{_currentPosition.Latitude},{_currentPosition.Longitude}"));
                        }
                    });
                });
            };
            MapIcon.GestureRecognizers.Add(mapIconTap);

            var gasIconTap = new TapGestureRecognizer();
            gasIconTap.Tapped += (s, e) => {
                _trimbleMapsLink.Value(async (SitemapLink x) => {
                    await Device.InvokeOnMainThreadAsync(async () => {
                        var confirmOpen = await DisplayAlert("Confirm", x.Warn, "OK", "Cancel");
                        if (confirmOpen)
                        {
                            await OpenExternalApp.LaunchTrimbleMapsInBrowser(x, _currentPosition.Latitude, _currentPosition.Longitude);
                        }
                    });
                });
            };

            GasIcon.GestureRecognizers.Add(gasIconTap);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // After this await the method may continue off the UI thread, which is why the
                // icon visibility changes below are posted to the main thread.
                var home = await _homeService.FetchHome().ConfigureAwait(false);

                _trimbleMapsLink = home.Links.SingleOrMaybe(x => x.Rel == "TrimbleMaps");
                _trimbleMapsLink.Value(x => Device.BeginInvokeOnMainThread(() => { GasIcon.IsVisible = true; }),
                    () => Device.BeginInvokeOnMainThread(() => { GasIcon.IsVisible = false; }));

                _defaultMapsAppLink = home.Links.SingleOrMaybe(x => x.Rel == "DefaultMapsApp");
                _defaultMapsAppLink.Value(x => Device.BeginInvokeOnMainThread(() => { MapIcon.IsVisible = true; }),
                    () => Device.BeginInvokeOnMainThread(() => { MapIcon.IsVisible = false; }));

                LocationWarning.Subscribe();
                await LocationWarning.RenderWarning().ConfigureAwait(false);
                await ShowUserPositionAsync().ConfigureAwait(false);

            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            LocationWarning.Unsubscribe();
        }

        private async Task ShowUserPositionAsync()
        {
            var currentLocation = await DependencyService.Get<ILocationService>().GetCurrentPosition().ConfigureAwait(false);
            currentLocation.Value(position =>
            {
                // This field is stored for the icon taps before the map is moved.
                _currentPosition = new Position(position.Latitude, position.Longitude);

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Centers the map on the position with a half-mile radius.
                    PositionMap.MoveToRegion(MapSpan.FromCenterAndRadius(_currentPosition, Distance.FromMiles(0.5)));
                    PositionMap.IsShowingUser = true;
                });
            });
        }

        void OnUpdateButtonClicked(object sender, EventArgs args)
        {
            // The handler returns at once, and exceptions from the update are passed to
            // ErrorHandler instead of being thrown here.
            SendPositionUpdate().FireAndForgetSafeAsync(new ErrorHandler());
        }

        async Task SendPositionUpdate()
        {
            // The loading overlay is shown before the update is sent and is hidden only after the
            // result alert is closed.
            Device.BeginInvokeOnMainThread(() =>
            {
                loadingBackground.IsVisible = true;
                loading.IsVisible = true;
                loading.IsRunning = true;
            });

            IPositionService positionService = DependencyService.Get<IPositionService>();
            SendPositionUpdateResult positionResult = await positionService.SendPositionUpdate(_positionUpdateCommand).ConfigureAwait(false);

            await Device.InvokeOnMainThreadAsync(async () => {
                // The service turns the update result into the message shown to the user.
                await DisplayAlert("Position", positionService.GetResultMessage(positionResult), "Close");

                loadingBackground.IsVisible = false;
                loading.IsVisible = false;
                loading.IsRunning = false;
            });
        }
    }
}
