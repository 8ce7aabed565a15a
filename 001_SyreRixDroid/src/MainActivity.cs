/*
 * Hosts the Android entry activity: OnCreate starts file logging, sizes the screen, initializes
 * Xamarin.Forms, Essentials and Maps, registers platform services in DependencyService, and then
 * builds the shared App from services resolved there. Before the App loads, it moves stored
 * Xamarin.Auth accounts into the legacy authentication service, starts Branch deep-link handling
 * and starts the position foreground service when tracking is on. Two exported methods let code
 * outside the app read the log or seed credentials and a home URL. _app is set in OnCreate, and
 * InitAppBackdoor relies on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BranchXamarinSDK;
using SyreRix.Droid.Services.DatabaseServices;
using SyreRix.Droid.Services.Extensions;
using SyreRix.Droid.Services.Location;
using SyreRix.Forms;
using SyreRix.Forms.Branch;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Services;
using Plugin.CurrentActivity;
using Plugin.Permissions;
using Serilog;
using Android.Content.PM;
using Android.Graphics;
using Java.Interop;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Keyboard = Xamarin.Forms.Keyboard;
using Platform = Xamarin.Essentials.Platform;
using AndroidX.AppCompat.App;

namespace SyreRix.Droid
{
    /// <summary>
    /// SingleTask keeps one instance, so a link opened while it runs arrives in OnNewIntent. The
    /// ScreenSize and Orientation changes let rotation through without rebuilding the activity. The
    /// filters accept VIEW links on the custom scheme with hosts open and register, and on one
    /// https host.
    /// </summary>
    [Activity(Name = "com.syrerix.velratec.MainActivity",
              Theme = "@style/MyTheme",
              Icon = "@drawable/icon",
              LaunchMode = LaunchMode.SingleTask,
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
              MainLauncher = false)]
    //HOME Screen
    [IntentFilter(new[] { Intent.ActionView },
                  Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
                  DataScheme = "fctms",
                  DataHost = "open")]
    //FB Deferred Deep Linking
    [IntentFilter(new[] { Intent.ActionView },
                  Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
                  DataScheme = "https",
                  DataHost = "syrerix.app.link")]
    [IntentFilter(new[] { Intent.ActionView },
                  Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
                  DataScheme = "fctms",
                  DataHost = "register")]

    public class MainActivity : FormsAppCompatActivity
    {
        // Assigned in OnCreate and null before it runs, so InitAppBackdoor needs OnCreate to have
        // run first.
        private App _app;

        // Preserve keeps the linker from stripping this method, and Export gives it a Java-visible
        // name so it can be invoked by that name from outside the managed code.
        [Preserve]
        [Export("VerifyLogEntry")]
        public bool VerifyLogEntry(String searchString)
        {

            // The Serilog logger is flushed and closed first so every pending entry is on disk
            // before the file is read.
            Log.CloseAndFlush();
            var fileNameDate = FileLogger.DateFileName();

            byte[] bits;
            using (var source = File.Open(fileNameDate, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                bits = new byte[source.Length];
                source.Read(bits, 0, (int)source.Length);
            }

            // Logging is restarted here because it was closed above.
            FileLogger.CreateLogger();

            // ASCII decoding turns each non-ASCII byte into '?', so a search string with such
            // characters cannot match.
            var contentAsString = Encoding.ASCII.GetString(bits);
            return contentAsString.Contains(searchString);
        }


        [Preserve]
        [Export("InitAppBackdoor")]
        public async void InitAppBackdoor(string homeUrl)
        {
            ILegacyAuthenticationService legacyAuthenticationService = DependencyService.Get<ILegacyAuthenticationService>();
            // A generated GUID goes with the token, so each call stores a new identity.
            legacyAuthenticationService.SaveCredentials("faketoken", Guid.NewGuid());

            var storage = DependencyService.Get<IStorageService>();
            storage.Set(global::SharedKernel.GlobalModels.ApplicationProperties.HomeUrl, homeUrl);

            // Credentials and home URL are stored before initialization, so InitializeApp reads
            // them.
            await _app.InitializeApp();
        }

        protected override void OnCreate(Bundle bundle)
        {
            FileLogger.CreateLogger();
            Log.Logger.Debug("MainActivity:OnCreate");

            // These resources are set before base.OnCreate, which builds the toolbar and tabs from
            // them.
            ToolbarResource = Resource.Layout.toolbar;
            TabLayoutResource = Resource.Layout.tabs;

            // Converts pixels to density-independent units, for example 1920 px at density 3.0
            // gives 640.
            App.ScreenHeight = (int)(Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density);
            App.ScreenWidth = (int)(Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density);

            base.OnCreate(bundle);

            Platform.Init(this, bundle);

            // Gives plugins that look up the current activity this instance.
            CrossCurrentActivity.Current.Activity = this;

            Log.Logger.Debug("MainActivity:Forms.Init");
            // Flags must be set before Forms.Init to take effect.
            Xamarin.Forms.Forms.SetFlags("Expander_Experimental");
            Xamarin.Forms.Forms.Init(this, bundle);

            Log.Logger.Debug("MainActivity:FormsMaps.Init");
            Xamarin.FormsMaps.Init(this, bundle);

            Log.Logger.Debug("MainActivity:Startup.Init");
            // Services are registered before the Get calls below so those calls can resolve them.
            DependencyService.Register<PermissionsService>();
            DependencyService.Register<LegacyAuthenticationService>();
            DependencyService.Register<MessageService>();
            DependencyService.Register<LocationService>();
            DependencyService.Register<Tracking>();
            DependencyService.Register<HomeEntryService>();
            DependencyService.Register<PositionService>();
            DependencyService.Register<ActivationService>();
            DependencyService.Register<NotificationService>();
            DependencyService.Register<BradeTixHttpClientFactory>();
            ILogManager logManager = DependencyService.Get<ILogManager>();
            IStorageService storageService = DependencyService.Get<IStorageService>();
            IPermissionsService permissionService = DependencyService.Get<IPermissionsService>();
            ILegacyAuthenticationService legacyAuthenticationService = DependencyService.Get<ILegacyAuthenticationService>();
            IMessageService messageService = DependencyService.Get<IMessageService>();
            IHomeService homeService = DependencyService.Get<IHomeService>();
            IDialogService dialogService = DependencyService.Get<IDialogService>();
            IDatabaseAccess databaseAccess = DependencyService.Get<IDatabaseAccess>();
            ITracking tracking = DependencyService.Get<ITracking>();

            // One-time migration from xamarin.auth to new authentication service
            var store = AccountStore.Create(this);
            var accounts = store.FindAccountsForService("VelraTec");
            legacyAuthenticationService.MigrateAllAccounts(accounts);
            foreach (Account acc in accounts)
            {
                // Each account is deleted after migration, so later launches find none to migrate.
                store.Delete(acc, "VelraTec");
            }

            Log.Logger.Debug("MainActivity:BranchAndroid.Init");
            // The handler gets its own new DatabaseAccess, not the databaseAccess instance
            // resolved above.
            var handler = new BranchHandler(logManager, new DatabaseAccess(), storageService);
            string branchKey = GetString(Resource.String.BranchAppKey);
            BranchAndroid.Init(this, branchKey, handler);


            // The subscription starts the foreground service when Tracking sends TrackingEnabled.
            // The check below covers tracking that was already on at launch.
            MessagingCenter.Subscribe<Tracking>(this, "TrackingEnabled", sender => this.StartForegroundServiceCompat<PositionUpdateService>());
            if (tracking.IsTrackingOnDevice())
                this.StartForegroundServiceCompat<PositionUpdateService>();
            Log.Logger.Debug("MainActivity:LoadApplication");
            // The App is built only after every service above exists, and LoadApplication then
            // shows its pages.
            _app = new App(homeService, messageService, logManager, databaseAccess, tracking, storageService);
            LoadApplication(_app);

            Log.Logger.Debug("MainActivity:Done");
        }

        protected override void OnNewIntent(Intent intent)
        {
            // Replaces the activity's Intent so later reads see the newest link, not the launch
            // intent.
            Intent = intent;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // The result goes to both permission libraries so requests pending in either one
            // complete, and then to the base class.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
