using System;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Forms.Branch;
using SyreRix.Forms.ErrorPages;
using SyreRix.Forms.Manifests;
using SyreRix.Forms.UIHelpers;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace SyreRix.Forms
{
    /// <summary>
    /// Owns the start-up flow: the loading page, then the first of no internet, not activated,
    /// load error and no location permission that applies, else the main tabs. Every "RefreshHome"
    /// runs the flow again.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set by the platform before the app is made, in device-independent units.
        /// </summary>
        public static int ScreenHeight { get; set; }
        public static int ScreenWidth { get; set; }

        private readonly IHomeService _homeService;
        private readonly IMessageService _messageService;
        private readonly IFileLogger _logger;
        private readonly ITracking _tracking;
        /// <summary>
        /// Number of the latest run of the flow; a run that a newer one overtook shows nothing.
        /// </summary>
        private int _run;
        private bool _upgraded;

        public App(IHomeService homeService, IMessageService messageService, ILogManager logManager, IDatabaseAccess databaseAccess, ITracking tracking, IStorageService storageService)
        {
            _homeService = homeService;
            _messageService = messageService;
            _logger = logManager.GetLogger();
            _tracking = tracking;

            InitializeComponent();
            MainPage = new LoadingPage();

            // MessagingCenter matches the sender's exact type, so each sender of "RefreshHome" is
            // subscribed.
            SubscribeRefreshHome<Page>();
            SubscribeRefreshHome<AppLoadErrorPage>();
            SubscribeRefreshHome<NoInternetPage>();
            SubscribeRefreshHome<LocationServicesPage>();
            SubscribeRefreshHome<NoSubscriptionPage>();
            SubscribeRefreshHome<NoManifestPage>();
            SubscribeRefreshHome<ManifestActiveList>();
            SubscribeRefreshHome<AboutPage>();
            SubscribeRefreshHome<BranchHandler>();
            SubscribeRefreshHome<WarningView>();
            SubscribeRefreshHome<BradeTixHttpClient>();

            MessagingCenter.Subscribe<WarningView>(this, "EnableTracking", sender => EnableTracking().FireAndForgetSafeAsync(new ErrorHandler()));
            MessagingCenter.Subscribe<Tracking>(this, "TrackingEnabled", sender => WarningState.IsTracking = true);
            MessagingCenter.Subscribe<Tracking>(this, "TrackingDisabled", sender => WarningState.IsTracking = false);
            MessagingCenter.Subscribe<PositionService>(this, "PositionUpdateFailed", sender =>
            {
                WarningState.PositionUpdateFailCount++;
                _messageService.Send(this, "RenderWarning");
            });
            MessagingCenter.Subscribe<PositionService>(this, "PositionUpdateSucceeded", sender =>
            {
                WarningState.PositionUpdateFailCount = 0;
                _messageService.Send(this, "RenderWarning");
            });
        }

        private void SubscribeRefreshHome<TSender>() where TSender : class
        {
            MessagingCenter.Subscribe<TSender>(this, "RefreshHome", sender => InitializeApp().FireAndForgetSafeAsync(new ErrorHandler()));
        }

        protected override void OnStart()
        {
            base.OnStart();
            InitializeApp().FireAndForgetSafeAsync(new ErrorHandler());
        }

        public async Task InitializeApp()
        {
            var run = Interlocked.Increment(ref _run);
            _logger.Debug($"InitializeApp:Start:{run}");

            // The loading page already showing (as at the start) is kept rather than shown again.
            await Show(run, () => MainPage as LoadingPage ?? new LoadingPage());
            await Show(run, await StartPage());

            _logger.Debug($"InitializeApp:Done:{run}");
        }

        private async Task<Func<Page>> StartPage()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return () => new NoInternetPage();
            }

            if (!_upgraded)
            {
                try
                {
                    // Accounts of the old versions are exchanged for a JWT before the home is
                    // fetched; a failed exchange keeps them for the next run.
                    await DependencyService.Get<IActivationService>().Upgrade();
                    _upgraded = true;
                }
                catch (Exception ex)
                {
                    _logger.Error("InitializeApp:UpgradeFailed", ex);
                }
            }

            HomeViewModel home;
            try
            {
                home = await _homeService.FetchHome(new FetchHomeOptions { Force = true });
            }
            catch (NoAccountsException)
            {
                // The log page is pushed from here, so the page sits inside a NavigationPage.
                return () => new NavigationPage(new NoSubscriptionPage());
            }
            catch (Exception ex)
            {
                _logger.Error("InitializeApp:FetchHomeFailed", ex);
                return () => new NavigationPage(new AppLoadErrorPage());
            }

            if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
            {
                return () => new LocationServicesPage();
            }

            WarningState.IsTracking = _tracking.IsTrackingOnDevice();
            return () => new TabbedMainPage(home);
        }

        private Task Show(int run, Func<Page> page)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                if (run == _run)
                {
                    MainPage = page();
                }
            });
        }

        /// <summary>
        /// The warning banner's Enable button: every carrier's tracking is switched on.
        /// </summary>
        private async Task EnableTracking()
        {
            var home = await _homeService.FetchHome(new FetchHomeOptions { Force = true });
            await _tracking.EnableAllTracking(home);
        }
    }
}
