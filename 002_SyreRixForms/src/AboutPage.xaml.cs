/*
 * Xamarin.Forms page that shows device and app diagnostics and lets the driver switch tracking per
 * carrier. Load fills AboutPageViewModel from the home document, IHomeService.AppInfo and stored
 * settings, once per page unless forced. OnAppearing subscribes to tracking messages before
 * loading, and OnDisappearing removes them. Most handlers set IsLoading and call PropertiesChanged
 * around their work, and show failures through UnhandledExceptionHandler. A tap on the logo
 * rewrites the stored home URL, and deactivation clears the stored token; both then send
 * "RefreshHome" with this page as sender.
 */
using System;
using System.Linq;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.UIHelpers;
using SyreRix.Forms.ViewModels;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Extensions;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using SharedKernel.GlobalModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms
{
    public partial class AboutPage : ContentPage
    {
        /// <summary>
        /// Set by Load from the home commands with Rel "UploadDeviceLogs"; it stays null until a
        /// Load succeeds or when no such command exists, and is passed to LogPage as is.
        /// </summary>
        private SitemapCommand _sendLogsCommand;
        private readonly IHomeService _homeService;
        private readonly IStorageService _storageService;
        private readonly ITracking _tracking;
        private readonly IDatabaseAccess _databaseAccess;
        /// <summary>
        /// Created with the page and used as its BindingContext; every change is published by
        /// calling PropertiesChanged, not by the setters alone.
        /// </summary>
        private readonly AboutPageViewModel _viewModel = new AboutPageViewModel();
        /// <summary>
        /// Becomes true only at the end of a Load without exceptions, so a failed load is retried
        /// on the next OnAppearing.
        /// </summary>
        private bool _isLoaded;
        private readonly bool _isBindingContextComplete;

        public AboutPage()
        {
            _homeService = DependencyService.Get<IHomeService>();
            _storageService = DependencyService.Get<IStorageService>();
            _tracking = DependencyService.Get<ITracking>();
            _databaseAccess = DependencyService.Get<IDatabaseAccess>();

            InitializeComponent();

            BindingContext = _viewModel;

            _isBindingContextComplete = true;

            // ability to change api url if support asks you to.
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (sender, args) =>
            {
                try
                {
                    var storage = DependencyService.Get<IStorageService>();
                    // Throws when no address is stored or the value is not a valid URI; the catch
                    // then shows the error alert instead of the prompt.
                    var current = new Uri(storage.Get(ApplicationProperties.HomeUrl));
                    // Only scheme and host are offered as the prompt's initial value, so any port,
                    // path or query in the stored value is dropped from it.
                    var currentAuthority = current.Scheme + "://" + current.Host;

                    var server = await DisplayPromptAsync("Configuration", "Specify the URL to Circle Mobile servers. This is an advanced option that should only be changed if requested by Circle Mobile support.", "OK", "Cancel", null, -1, null, currentAuthority);

                    // Cancel yields null and relative or malformed input fails TryCreate; in both
                    // cases nothing is stored and no message is sent.
                    if (!string.IsNullOrWhiteSpace(server) && Uri.TryCreate(server, UriKind.Absolute, out var uri))
                    {
                        // The new value is reduced to scheme and host plus a trailing slash before
                        // it is stored.
                        storage.Set(ApplicationProperties.HomeUrl, uri.Scheme + "://" + uri.Host + "/");
                        MessagingCenter.Send(this, "RefreshHome");
                    }
                }
                catch (Exception)
                {
                    await DisplayAlert("Error", "Could not load configuration.", "OK");
                }
            };

            aboutLogo.GestureRecognizers.Add(tapGestureRecognizer);
        }

        private async System.Threading.Tasks.Task Load(bool forceLoad = false)
        {
            // Without forceLoad, a page that has loaded once keeps its data when it reappears;
            // Refresh_OnClicked passes true to bypass this.
            if (_isLoaded && !forceLoad) return;

            try
            {
                _viewModel.IsLoading = true;
                _viewModel.PropertiesChanged();

                // Read before the network calls and applied to the view model only after AppInfo
                // returns.
                var positionLastUpdated = _storageService.Get<DateTime>(ApplicationProperties.TrackingLastUpdated);

                var homeViewModel = await _homeService.FetchHome();

                await _viewModel.Carriers.UIThreadClear();
                // Only carriers exposing a "GetDriver" link are listed, here and in
                // HideShowTrackingSwitch.
                await _viewModel.Carriers.UIThreadAddRange(
                    homeViewModel.Carriers.Where(x => x.Links.Any(l => l.Rel == "GetDriver")).ToArray());

                // SingleOrDefault throws when more than one command has this Rel; the catch then
                // shows the error and _isLoaded stays false.
                _sendLogsCommand = homeViewModel.Commands.SingleOrDefault(x => x.Rel == "UploadDeviceLogs");

                // Resumes on the UI thread, where the bound view model is updated.
                var appInfo = await _homeService.AppInfo();
                _viewModel.PushNotifications = appInfo.PushNotifications;
                _viewModel.NetworkConnection = appInfo.NetworkConnection;
                _viewModel.BatteryPowerSaver = appInfo.BatteryEnergySaver;
                _viewModel.FirebaseToken = appInfo.FirebaseToken;
                // Falls back to 5 when no interval is stored.
                _viewModel.PositionUpdateInterval = _storageService.Get(ApplicationProperties.TrackingInterval, 5);
                _viewModel.PositionLastUpdated = positionLastUpdated.ToLocalTime();

                _viewModel.LocationServices = appInfo.LocationServices;
                _viewModel.LocationPermissions = appInfo.LocationPermissions;
                _viewModel.LocationAlways = appInfo.LocationAlwaysPermissions;
                _viewModel.CameraPermissions = appInfo.CameraPermissions;
                _viewModel.StoragePermissions = appInfo.StoragePermissions;

                _viewModel.PropertiesChanged();

                // Fetches home again without forcing it and rebuilds the carrier list; its finally
                // clears IsLoading before this method's finally does.
                await HideShowTrackingSwitch();

                _isLoaded = true;
            }
            catch (Exception ex)
            {
                // Errors are shown on this page and not rethrown; the finally still clears
                // IsLoading.
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }

        /// <summary>
        /// Runs on every appearance; async void, so all errors are caught here rather than
        /// propagated.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                // Paired with LocationWarning.Unsubscribe in OnDisappearing.
                LocationWarning.Subscribe();
                LocationWarning.RenderWarning().FireAndForgetSafeAsync(new ErrorHandler());

                // Both tracking messages force a home reload, so the carrier switches follow the
                // new tracking state even after the first load.
                MessagingCenter.Subscribe<Tracking>(this, "TrackingEnabled",
                    sender => { HideShowTrackingSwitch(true).FireAndForgetSafeAsync(new ErrorHandler()); });
                MessagingCenter.Subscribe<Tracking>(this, "TrackingDisabled",
                    sender => { HideShowTrackingSwitch(true).FireAndForgetSafeAsync(new ErrorHandler()); });

                await Load();
                // Called after Load so the expander can size itself to the loaded content.
                DeviceExpander.ForceUpdateSize();
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }
        
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Removes the subscriptions from OnAppearing so that each appearance leaves a single
            // active handler per message.
            MessagingCenter.Unsubscribe<Tracking>(this, "TrackingEnabled");
            MessagingCenter.Unsubscribe<Tracking>(this, "TrackingDisabled");
            
            LocationWarning.Unsubscribe();
        }

        /// <summary>
        /// forceReloadHome is passed as FetchHomeOptions.Force.
        /// </summary>
        private async System.Threading.Tasks.Task HideShowTrackingSwitch(bool forceReloadHome = false)
        {
            try
            {
                _viewModel.IsLoading = true;
                _viewModel.PropertiesChanged();

                var home = await _homeService.FetchHome(new FetchHomeOptions { Force = forceReloadHome });

                await _viewModel.Carriers.UIThreadClear();
                await _viewModel.Carriers.UIThreadAddRange(home.Carriers.Where(x => x.Links.Any(l => l.Rel == "GetDriver")).ToArray());
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }

        private async void TrackingSwitch_OnToggled(object sender, ToggledEventArgs e)
        {
            try
            {
                _viewModel.IsLoading = true;
                _viewModel.PropertiesChanged();

                var home = await _homeService.FetchHome();

                // Each switch's BindingContext is the carrier row it belongs to.
                var trackingSwitch = (Switch)sender;

                var carrier = (CarrierInfoViewModel)trackingSwitch.BindingContext;

                // A switch without a carrier does nothing; the finally still resets IsLoading.
                if (carrier == null)
                    return;

                // Enabling needs CanEnableOrDisableTracking and disabling needs
                // CanDisableTracking; when the check fails, no tracking call is made.
                if (e.Value && _tracking.CanEnableOrDisableTracking(carrier))
                {
                    await _tracking.EnableTracking(home, carrier);
                }
                else if (!e.Value && _tracking.CanDisableTracking(carrier))
                {
                    // Assigned inside the main-thread lambda and read after it completes.
                    string reason = null;

                    await Device.InvokeOnMainThreadAsync(async () =>
                    {
                        reason = await DisplayPromptAsync("Disable Tracking",
                            "What's the reason for disabling tracking?", "OK", "Cancel", null, -1, null, "");
                    });

                    // Null means the prompt was cancelled, so the carrier's tracking flag is set
                    // back to enabled and tracking stays on.
                    if (reason == null)
                    {
                        carrier.Tracking.IsTrackingEnabled = true;
                    }
                    else if (reason == "")
                    {
                        // OK with an empty reason also restores the flag and explains why; a
                        // reason of only spaces is not empty and reaches DisableTracking.
                        await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            carrier.Tracking.IsTrackingEnabled = true;

                            await DisplayAlert("Tracking", "You must specify a reason to disable tracking.", "OK");
                        });
                    }
                    else
                    {
                        await _tracking.DisableTracking(home, carrier, reason);
                    }
                }
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }

        private async void GoToStore(object sender, EventArgs e)
        {
        }

        private void LogsToolbarItem_OnClicked(object sender, EventArgs e)
        {
            // Does not wait for Load, so LogPage can receive a null command.
            Navigation
                .PushAsync(new LogPage(_sendLogsCommand))
                .FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async void AppInfoToolbarItem_OnClicked(object sender, EventArgs e)
        {
            try
            {
                _viewModel.IsLoading = true;
                _viewModel.PropertiesChanged();

                // Resumes on the UI thread, where the confirmation alert and the bound view model
                // are updated.
                await _homeService.SendDeviceInfo();

                // Shown only when SendDeviceInfo completes without throwing.
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlert("Sent", "App information has been sent.", "OK");
                });
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }

        private async void DeactivateToolbarItem_OnClicked(object sender, EventArgs e)
        {
            try
            {
                // Stays false if the alert fails, so nothing is cleared.
                var confirm = false;

                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    confirm = await DisplayAlert("Deactivate",
                        "This will deactivate Circle Mobile. Dispatch will need to send you a new activation link or activation code to re-activate. Are you sure you want to deactivate?",
                        "Yes", "No");
                });

                if (confirm)
                {
                    // The stored token is cleared and the HTTP client's authorization is removed;
                    // "RefreshHome" then lets subscribers reload without credentials. This handler
                    // does not set IsLoading.
                    _storageService.Set(ApplicationProperties.Jwt, "");
                    DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient().ClearAuthorization();
                    MessagingCenter.Send(this, "RefreshHome");
                }
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }

        /// <summary>
        /// Errors are handled inside Load, so this async void handler does not throw from the
        /// await.
        /// </summary>
        private async void Refresh_OnClicked(object sender, EventArgs e)
        {
            // true indicates force load.
            await Load(true);
        }
    }
}
