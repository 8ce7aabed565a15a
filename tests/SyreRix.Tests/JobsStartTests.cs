/*
 * Covers the app's start: the loading page before the not-activated page, tabs built from the
 * home's links and commands, activation by code, address prompt and deep link, migration of legacy
 * accounts, and the no-internet, location and load-error pages with their retries, plus the
 * activity's test hooks. Stored settings are read through a new StorageServiceImplementation on
 * the main thread. Android alerts are compared by counting AlertDialog.Shown before an action and
 * looking only at what was added after it. Connectivity and permission settings are static, so
 * tests that change them restore them in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using SharedKernel.GlobalModels;
using SQLite;
using SyreRix.Droid.Services.DatabaseServices;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.Forms;
using SyreRix.Forms.ErrorPages;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Services;
using TmsStub;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using Essentials = Xamarin.Essentials;

namespace SyreRix.Tests
{
    /// <summary>Jobs 1 to 6: the start, activation, legacy accounts, the error pages and the test hooks.</summary>
    public class JobsStartTests
    {
        /// <summary>
        /// A new instance reads the preferences file, so this returns what the app last wrote.
        /// </summary>
        static string Stored(AppRun run, ApplicationProperties key) => run.OnMain(() => new StorageServiceImplementation().Get(key));

        /// <summary>
        /// Called from before callbacks, so the app starts with this address.
        /// </summary>
        static void StoreHomeUrl(string url) => new StorageServiceImplementation().Set(ApplicationProperties.HomeUrl, url);

        /// <summary>The texts of the Android alerts (IDialogService) shown since the count given.</summary>
        static string[] AlertsSince(int count)
        {
            // The lock guards the shared list while alerts may still be added to it.
            lock (AlertDialog.Shown)
                return AlertDialog.Shown.Skip(count).Select(d => $"{d.Title}: {d.Message}").ToArray();
        }

        /// <summary>
        /// A TMS stand-in on port 80, where the app goes once an address is cut to scheme and host; waits while
        /// another run holds the port.
        /// </summary>
        static TmsServer Port80()
        {
            // Up to 60 failed starts are caught, with a one-second sleep after each. At i = 60 the
            // filter is false and the IOException propagates.
            for (var i = 0; ; i++)
            {
                try { return TmsServer.Start(80); }
                catch (IOException) when (i < 60) { Thread.Sleep(1000); }
            }
        }

        [Fact]
        public void Start_EmptyDataFolder_ShowsLoadingThenNotActivated()
        {
            // Console output is captured to check the order of screens; the original writer is
            // restored in finally.
            var screen = new StringWriter();
            var console = Console.Out;
            try
            {
                using var run = AppRun.Start(activated: false, before: r => Console.SetOut(screen));
                run.WaitFor(() => run.Shown is NoSubscriptionPage);
                Assert.Contains("Circle Mobile is not activated.", run.Texts());
            }
            finally
            {
                Console.SetOut(console);
            }
            var printed = screen.ToString();
            // The loading page must be printed before the not-activated page. A missing loading
            // line gives -1 and fails the low bound, and a missing not-activated line fails the
            // high bound.
            Assert.InRange(printed.IndexOf("[Screen] LoadingPage"), 0, printed.IndexOf("[Screen] NoSubscriptionPage"));
        }

        [Theory]
        [InlineData(true, new[] { "Active Work", "Workload", "Profile", "Position", "About" })]
        [InlineData(false, new[] { "Profile", "About" })]
        public void Start_Activated_ShowsTheTabsOfTheHomesRels(bool fullHome, string[] tabs)
        {
            using var run = AppRun.Start(before: r =>
            {
                if (!fullHome)
                    lock (r.Tms.State)
                    {
                        // With no links or commands in the home, only Profile and About remain as
                        // tabs.
                        r.Tms.State.Root["Home"]["Links"] = new System.Text.Json.Nodes.JsonArray();
                        r.Tms.State.Root["Home"]["Commands"] = new System.Text.Json.Nodes.JsonArray();
                    }
            });
            Assert.Equal(tabs, run.OnMain(() => run.Tabs.Children.Select(c => c.Title).ToArray()));
        }

        [Fact]
        public void Activation_WrongAndEmptyCodesShowTheError_SeededCodeShowsTheTabs()
        {
            using var run = AppRun.Start(activated: false);
            run.WaitFor(() => run.Shown is NoSubscriptionPage);
            // Baseline for AlertsSince, so only alerts from this test count.
            var alerts = AlertDialog.Shown.Count;
            var entry = run.Find<Entry>().Single();
            var button = run.Find<Button>().Single();
            // Activation goes to the run's server.
            run.OnMain(() => ((NoSubscriptionPage)run.Shown).Host = run.Tms.BaseUrl);
            // An empty code and a wrong code each show their error, bring the entry and button
            // back and store no JWT.
            foreach (var (code, error) in new[] { ((string)null, "An activation code is required."), ("999", "The activation code is not valid.") })
            {
                run.OnMain(() => entry.Text = code);
                run.Tap("Activate");
                run.WaitFor(() => AlertsSince(alerts).Contains("Error: " + error) && entry.IsVisible && button.IsVisible, what: error);
                Assert.Null(Stored(run, ApplicationProperties.Jwt));
            }
            run.OnMain(() => entry.Text = "1001");
            run.Tap("Activate");
            // Code "1001" activates; the home address is stored as the server's base URL with a
            // trailing slash.
            run.WaitFor(() => run.CurrentPage is TabbedPage);
            Assert.Equal(run.Tms.BaseUrl + "/", Stored(run, ApplicationProperties.HomeUrl));
            // CheckJwt gives non-null only for a token that server issued.
            Assert.NotNull(run.Tms.State.CheckJwt(Stored(run, ApplicationProperties.Jwt)));
        }

        [Fact]
        public void ActivationPrompt_AddressBecomesTheHost_EmptyAnswerOpensTheLogs()
        {
            using var run = AppRun.Start(activated: false);
            run.WaitFor(() => run.Shown is NoSubscriptionPage);
            var page = (NoSubscriptionPage)run.Shown;
            var logo = run.Find<Image>().Single();
            // The answer's port and path are dropped: the host becomes scheme and host, and the
            // stored home address adds "/".
            run.Answer("http://127.0.0.1:5080/home").TapView(logo);
            run.WaitFor(() => page.Host == "http://127.0.0.1");
            Assert.Equal("http://127.0.0.1/", Stored(run, ApplicationProperties.HomeUrl));
            // An empty answer opens the log page and leaves the host unchanged.
            run.Answer("").TapView(logo);
            run.WaitFor(() => run.Shown is LogPage);
            Assert.Equal("http://127.0.0.1", page.Host);
        }

        [Theory]
        [InlineData("fctms://open?BearerToken=LINK-TOKEN-1001", true)]
        [InlineData("fctms://open?ApiToken=LINK-TOKEN-1001", false)]
        public void DeepLink_WithABearerTokenActivates_WithoutOneDoesNothing(string link, bool activates)
        {
            // With the address cut to scheme and host, activation goes to port 80, so a server
            // must listen there.
            using var tms80 = Port80();
            var alerts = AlertDialog.Shown.Count;
            // The address the logo prompt leaves; the link's activation goes to its scheme and host.
            using var run = AppRun.Start(activated: false, link: link, before: r => StoreHomeUrl("http://127.0.0.1/"));
            if (activates)
                run.WaitFor(() => run.CurrentPage is TabbedPage);
            else
            {
                run.WaitFor(() => run.Shown is NoSubscriptionPage);
                // A one-second pause gives an activation that should not happen time to finish
                // before the check.
                Thread.Sleep(1000);
            }
            // Activation is judged by whether the port-80 server accepts the stored JWT.
            Assert.Equal(activates, tms80.State.CheckJwt(Stored(run, ApplicationProperties.Jwt) ?? "") != null);
            // Neither outcome shows an alert.
            Assert.Empty(AlertsSince(alerts));
        }

        [Theory]
        [InlineData("LEGACY-TOKEN-1001", true)]
        [InlineData("OLD-TOKEN", false)]
        public void LegacyAccounts_MigratedAndDeleted_OldTableExchangedForAJwt_FailedExchangeKeepsIt(string token, bool exchanged)
        {
            // Counts rows in the old account table that still hold this test's token.
            int Rows()
            {
                using var db = new SQLiteConnection(new DatabaseAccess().DatabasePath());
                return db.Table<AccountItem>().Count(a => a.Token == token);
            }
            try
            {
                using var run = AppRun.Start(activated: false, before: r =>
                {
                    // With no network the start stops at the no-internet page, after migration but
                    // before any token exchange.
                    Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.None;
                    // Seeds an account-store entry and a row in the old AccountItem table for the
                    // start to migrate.
                    AccountStore.Create(r.Context).Save(new Account { Username = "driver1", Properties = { ["token"] = "T1" } }, "VelraTec");
                    using var db = new SQLiteConnection(new DatabaseAccess().DatabasePath());
                    db.CreateTable<AccountItem>();
                    db.Insert(new AccountItem { Token = token });
                });
                run.WaitFor(() => run.Shown is NoInternetPage);
                // The account store is emptied and its account is found in
                // LegacyAuthenticationService with its token.
                Assert.Empty(AccountStore.Create(run.Context).FindAccountsForService("VelraTec"));
                Assert.Equal("T1", run.OnMain(() => new LegacyAuthenticationService().GetAccounts().Single(a => a.Username == "driver1").Properties["token"]));

                // The exchange goes to the activation host, here the stand-in.
                run.OnMain(() => DependencyService.Get<IActivationService>().DefaultHost = run.Tms.BaseUrl);
                Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.Internet;
                run.Tap("Retry");
                // A token the server accepts activates the app and deletes the old row; a refused
                // token leaves the row and shows the not-activated page.
                run.WaitFor(() => exchanged ? run.CurrentPage is TabbedPage : run.Shown is NoSubscriptionPage);
                Assert.Equal(exchanged, Stored(run, ApplicationProperties.Jwt) != null);
                Assert.Equal(exchanged ? 0 : 1, Rows());
            }
            finally
            {
                Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.Internet;
            }
        }

        [Fact]
        public void NoInternetRetry_AndNoManifestRefresh_RunTheStartAgain()
        {
            try
            {
                // waitForHome is false because no home loads while offline.
                using var run = AppRun.Start(waitForHome: false, before: r => Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.None);
                run.WaitFor(() => run.Shown is NoInternetPage);
                var first = run.Shown;
                Assert.Contains("Your phone has no internet. Please check your cell coverage or try WiFi.", run.Texts());
                run.Tap("Retry");
                // A Retry while still offline shows a new no-internet page instance.
                run.WaitFor(() => run.Shown is NoInternetPage && run.Shown != first);
                Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.Internet;
                run.Tap("Retry");
                run.WaitFor(() => run.CurrentPage is TabbedPage);

                // Nothing in the app shows NoManifestPage; put on screen, its Refresh reloads the home.
                var tabs = run.CurrentPage;
                run.OnMain(() => Xamarin.Forms.Application.Current.MainPage = new NoManifestPage());
                run.TapToolbar("Refresh");
                run.WaitFor(() => run.CurrentPage is TabbedPage && run.CurrentPage != tabs);
            }
            finally
            {
                Essentials.Connectivity.NetworkAccess = Essentials.NetworkAccess.Internet;
            }
        }

        [Fact]
        public void AppLoadError_RetryReloads_ErrorInfoOpensTheLog_ConfigureAddressIsUsedNext()
        {
            // The server is down: nothing listens on the stored address.
            using var run = AppRun.Start(waitForHome: false, before: r => StoreHomeUrl("http://127.0.0.1:9/"));
            run.WaitFor(() => run.Shown is AppLoadErrorPage);
            var first = run.Shown;
            run.Tap("Retry");
            // Retry builds a new error page, so the instance changes.
            run.WaitFor(() => run.Shown is AppLoadErrorPage && run.Shown != first);
            run.Tap("Error Info");
            run.WaitFor(() => run.Shown is LogPage);
            run.OnMain(() => run.CurrentPage.Navigation.PopAsync());
            run.WaitFor(() => run.Shown is AppLoadErrorPage);

            string shownAddress = null;
            // Captures the address the Configure prompt offers.
            run.OnMain(() => MessagingCenter.Subscribe<Page, PromptArguments>(this, "Xamarin.SendPrompt", (p, a) => shownAddress = a.InitialValue));
            // The entered address has no port, so the home load goes to port 80.
            using var tms80 = Port80();
            run.Answer("http://127.0.0.1").Tap("Configure");
            run.WaitFor(() => run.CurrentPage is TabbedPage);
            Assert.Equal("http://127.0.0.1", shownAddress);
            Assert.Equal("http://127.0.0.1/", Stored(run, ApplicationProperties.HomeUrl));
        }

        [Fact]
        public void LocationServices_DenyOnlyExplains_RetryReloads_AcceptAsksAndReloads()
        {
            try
            {
                // Location permission is denied before the start, so the start stops at the
                // location page.
                using var run = AppRun.Start(waitForHome: false, before: r => Essentials.Permissions.Statuses["LocationWhenInUse"] = Essentials.PermissionStatus.Denied);
                run.WaitFor(() => run.Shown is LocationServicesPage);
                var first = run.Shown;
                // Any request would now be granted, so the later status shows whether a request
                // was made.
                Essentials.Permissions.RequestAnswer = Essentials.PermissionStatus.Granted;
                run.Tap("DENY");
                run.WaitForDialog("Location Data: Circle Mobile requires location data");
                // DENY only shows its explanation and keeps the same page.
                Assert.Same(first, run.Shown);
                run.Tap("Retry");
                run.WaitFor(() => run.Shown is LocationServicesPage && run.Shown != first);
                // Retry reloads without asking, so the permission is still denied.
                Assert.Equal(Essentials.PermissionStatus.Denied, Essentials.Permissions.StatusOf("LocationWhenInUse"));
                // ACCEPT asks, gets the granted answer, and the home loads.
                run.Tap("ACCEPT");
                run.WaitFor(() => run.CurrentPage is TabbedPage);
                Assert.Equal(Essentials.PermissionStatus.Granted, Essentials.Permissions.StatusOf("LocationWhenInUse"));
            }
            finally
            {
                Essentials.Permissions.Statuses.Clear();
                Essentials.Permissions.RequestAnswer = null;
            }
        }

        [Fact]
        public void TestHooks_InitAppBackdoorLoadsTheHome_VerifyLogEntrySearchesTodaysLog()
        {
            using var run = AppRun.Start(waitForHome: false, before: r => StoreHomeUrl("http://127.0.0.1:9/"));
            run.WaitFor(() => run.Shown is AppLoadErrorPage);
            // VerifyLogEntry searches today's log: the failed home fetch is there, the later
            // completion entry is not yet.
            Assert.True(run.Activity.VerifyLogEntry("InitializeApp:FetchHomeFailed"));
            Assert.False(run.Activity.VerifyLogEntry("InitializeApp:Done:2"));

            // The hook loads the home from the given address, bypassing the stored one.
            run.OnMain(() => run.Activity.InitAppBackdoor(run.Tms.BaseUrl + "/"));
            run.WaitFor(() => run.CurrentPage is TabbedPage);
            // After the hook, the legacy service gives out "faketoken".
            Assert.Equal("faketoken", run.OnMain(() => new LegacyAuthenticationService().GetAnyToken()));
            // The logger made again after the first search goes on writing.
            Assert.True(run.Activity.VerifyLogEntry("InitializeApp:Done:2"));
        }
    }
}
