/*
 * Drives the app's About tab and log page through the AppRun harness, then checks what the screen
 * shows and what reached the TMS server that the run starts. Each test acts through tab selection,
 * taps, toolbar items and dialog answers set before the tap, then polls the visible texts or the
 * server's state. Server state is read under a lock on run.Tms.State and deep-cloned, so the
 * assertions work on a copy rather than on nodes the server may still change. Tests that change
 * the static Essentials settings (power saver, permissions, connectivity) restore them in finally,
 * so the values do not carry into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Firebase.Messaging;
using SharedKernel.GlobalModels;
using SyreRix.Forms;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.Forms.ErrorPages;
using SyreRix.SharedKernel.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using Essentials = Xamarin.Essentials;

namespace SyreRix.Tests
{
    /// <summary>Jobs 20 and 21: the About tab, its device information and deactivation, the log page and its upload.</summary>
    public class JobsAboutTests
    {
        /// <summary>
        /// Reads a label/value row from the flat text list: the value is the entry right after the
        /// label. A missing label gives IndexOf -1, so this returns texts[0] rather than failing. A
        /// label that is the last entry throws ArgumentOutOfRangeException.
        /// </summary>
        static string After(List<string> texts, string label) => texts[texts.IndexOf(label) + 1];

        [Fact]
        public void AboutTab_ShowsTheDevice_RefreshReloads_AppInfoIsSent()
        {
            // The Essentials values set below are static, so finally resets them even when an
            // assertion throws.
            try
            {
                // The power saver and camera settings are made in the callback passed as before,
                // ahead of the About page reading them.
                using var run = AppRun.Start(before: r =>
                {
                    Essentials.Battery.EnergySaverStatus = Essentials.EnergySaverStatus.On;
                    Essentials.Permissions.Statuses["Camera"] = Essentials.PermissionStatus.Denied;
                });
                // Push messages write the last update and the interval; the platform hands over the token.
                FirebaseMessaging.Deliver(new Dictionary<string, string> { ["NotificationType"] = "PositionUpdate" });
                // The interval is pushed as the string "10", and the page is expected to show it
                // as "10 min".
                FirebaseMessaging.Deliver(new Dictionary<string, string> { ["NotificationType"] = "UpdateTrackingInterval", ["TrackingInterval"] = "10" });
                // This token is expected both on the page and in the device info that App Info
                // posts.
                FirebaseMessaging.DeliverToken("fcm-token-7");
                string sent;
                // The expected Last Position Update text is the newest position's time on the
                // server, converted to local time and formatted with the default
                // DateTime.ToString.
                lock (run.Tms.State)
                    sent = DateTimeOffset.Parse(run.Tms.State.Positions.Last()["PositionDateTime"].ToString()).LocalDateTime.ToString();

                var about = run.SelectTab("About");
                // Watches property changes on the page's view model; the returned function is
                // called at the end and must give 0.
                var offMain = AppRun.ChangesOffMain(run.OnMain(() => (System.ComponentModel.INotifyPropertyChanged)about.BindingContext));
                // The page fills in asynchronously, so the test waits for both the carrier's name
                // and the position time before it reads any row.
                run.WaitFor(() => run.Texts().Contains("Lone Star Logistics") && run.Texts().Contains(sent));
                var texts = run.Texts();
                Assert.Equal("True", After(texts, "Push Notifications"));
                Assert.Equal("WiFi", After(texts, "Network"));
                Assert.Equal("True", After(texts, "Battery Power Saver"));
                Assert.Equal("10 min", After(texts, "Position Update Interval"));
                Assert.Equal(sent, After(texts, "Last Position Update"));
                Assert.Equal("fcm-token-7", After(texts, "Firebase Token"));
                Assert.Equal("Active", After(texts, "Location Services"));
                Assert.Equal("True", After(texts, "Location Permission"));
                Assert.Equal("False", After(texts, "Camera Permission"));
                Assert.Equal("True", After(texts, "Storage Permission"));
                // Exactly one Switch on the page may be visible.
                Assert.Single(run.Find<Switch>(about), s => s.IsVisible);

                // With both WiFi and Cellular profiles present, the Network row is expected to
                // read "Cellular" after Refresh, not "WiFi".
                Essentials.Connectivity.ConnectionProfiles = new[] { Essentials.ConnectionProfile.WiFi, Essentials.ConnectionProfile.Cellular };
                run.TapToolbar("Refresh");
                run.WaitFor(() => After(run.Texts(), "Network") == "Cellular");

                // App Info posts the device information and confirms with this dialog; only after
                // the dialog is the server's DeviceInfo read.
                run.TapToolbar("App Info");
                run.WaitForDialog("App information has been sent.");
                JsonNode info;
                lock (run.Tms.State)
                    info = run.Tms.State.Root["DeviceInfo"].DeepClone();
                // The version is VersionString and BuildString joined by a dot, e.g. "1.2" and
                // "34" give "1.2.34".
                Assert.Equal($"{Essentials.AppInfo.VersionString}.{Essentials.AppInfo.BuildString}", (string)info["AppVersion"]);
                Assert.Equal(Essentials.DeviceInfo.Model, (string)info["DeviceModel"]);
                Assert.Equal("Android", (string)info["DeviceCarrier"]);
                Assert.False((bool)info["CameraPermissions"]);
                Assert.True((bool)info["BatteryEnergySaver"]);
                Assert.Equal("Cellular", (string)info["NetworkConnection"]);
                Assert.Equal("fcm-token-7", (string)info["FirebaseToken"]);
                // Checked last, after the refresh and the App Info post have also raised their
                // changes.
                Assert.Equal(0, offMain());
            }
            finally
            {
                // Back to power saver off, no permission overrides and WiFi only.
                Essentials.Battery.EnergySaverStatus = Essentials.EnergySaverStatus.Off;
                Essentials.Permissions.Statuses.Clear();
                Essentials.Connectivity.ConnectionProfiles = new[] { Essentials.ConnectionProfile.WiFi };
            }
        }

        [Fact]
        public void AboutLogo_PromptsWithTheServer_NextHomeLoadUsesTheNewOne()
        {
            using var run = AppRun.Start();
            var about = run.SelectTab("About");
            string initial = null;
            // Catches the prompt that Xamarin.Forms sends as "Xamarin.SendPrompt" and keeps its
            // initial value, which is the address offered for editing.
            run.OnMain(() => MessagingCenter.Subscribe<Page, PromptArguments>(this, "Xamarin.SendPrompt", (p, a) => initial = a.InitialValue));
            // Port and path are dropped, so the next home load goes to https://127.0.0.1/, where no TMS listens.
            run.Answer("https://127.0.0.1:5443/tms");
            // The logo is found by its image file, because the page holds more than one Image.
            run.TapView(run.Find<Image>(about).Single(i => i.Source is FileImageSource f && f.File == "about_logo.png"));
            // Uses a longer wait limit than the default, because the failed home load has to
            // finish before the error page appears.
            run.WaitFor(() => run.Shown is AppLoadErrorPage, 30);
            // Removes the handler so later prompts in this run no longer write to initial.
            run.OnMain(() => MessagingCenter.Unsubscribe<Page, PromptArguments>(this, "Xamarin.SendPrompt"));
            // The prompt offers scheme and host without a trailing slash, while the stored home
            // address below ends in "/".
            Assert.Equal("http://127.0.0.1", initial);
            Assert.Equal("https://127.0.0.1/", run.OnMain(() => DependencyService.Get<IStorageService>().Get(ApplicationProperties.HomeUrl)));
        }

        [Theory]
        [InlineData("No")]
        [InlineData("Yes")]
        public void Deactivate_AsksFirst_YesReturnsToNotActivated(string answer)
        {
            using var run = AppRun.Start();
            run.SelectTab("About");
            // The answer is set before the tap, so the confirmation dialog takes it as soon as it
            // opens.
            run.Answer(answer);
            run.TapToolbar("Deactivate");
            run.WaitForDialog("Are you sure you want to deactivate?");
            if (answer == "Yes")
            {
                // "Yes" ends at the not-activated page.
                run.WaitFor(() => run.Shown is NoSubscriptionPage);
                Assert.Contains("Circle Mobile is not activated.", run.Texts());
            }
            else
            {
                // After "No" nothing can be awaited, so a fixed half-second pause gives any
                // wrongly started deactivation time to navigate before the page and the stored JWT
                // are checked.
                System.Threading.Thread.Sleep(500);
                Assert.IsType<AboutPage>(run.Shown);
                Assert.NotEmpty(run.OnMain(() => DependencyService.Get<IStorageService>().Get(ApplicationProperties.Jwt)));
            }
        }

        [Fact]
        public void LogPage_FromAbout_SendsTheLogFile_AndLoggingGoesOn()
        {
            using var run = AppRun.Start();
            run.SelectTab("About");
            run.WaitFor(() => run.Texts().Contains("Lone Star Logistics"));
            run.TapToolbar("Logs");
            // The log page is ready once it shows the line written at MainActivity:OnCreate.
            run.WaitFor(() => run.Shown is LogPage && run.Texts().Any(t => t.Contains("MainActivity:OnCreate")));

            run.TapToolbar("Send");
            run.WaitForDialog("The logs have been sent.");
            JsonNode upload;
            lock (run.Tms.State)
                upload = run.Tms.State.LogUploads.Single().DeepClone();
            Assert.Equal("Log.txt", (string)upload["FileName"]);
            Assert.Contains("MainActivity:OnCreate", (string)upload["Text"]);
            // Args is a JSON array text holding the app version (version and build) and the device
            // model.
            Assert.Equal($"[\"{Essentials.AppInfo.VersionString}.{Essentials.AppInfo.BuildString}\",\"{Essentials.DeviceInfo.Model}\"]", (string)upload["Args"]);

            // Lines logged after the upload still reach the day's log.
            run.OnMain(() => run.Shown.Navigation.PopAsync());
            run.WaitFor(() => run.Shown is AboutPage);
            run.TapToolbar("App Info");
            run.WaitForDialog("App information has been sent.");
            run.TapToolbar("Logs");
            // SendDeviceInfo:Complete is written by the App Info post made after the upload, so
            // finding it shows that the logger went on writing to the same day's log.
            run.WaitFor(() => run.Shown is LogPage && run.Texts().Any(t => t.Contains("SendDeviceInfo:Complete")));
        }

        [Theory]
        [InlineData("error page")]
        [InlineData("activation page")]
        public void LogPage_FromTheErrorAndActivationPages_ShowsTodaysLog(string from)
        {
            // Nothing listens on port 1 of the stored address, so an activated start fails its
            // home load and shows the error page, while a start without activation shows the
            // not-activated page. waitForHome is false because the tabs never appear.
            using var run = AppRun.Start(activated: from == "error page", waitForHome: false, before: r =>
                new StorageServiceImplementation().Set(ApplicationProperties.HomeUrl, "http://127.0.0.1:1/"));
            if (from == "error page")
            {
                run.WaitFor(() => run.Shown is AppLoadErrorPage, 30);
                run.Tap("Error Info");
            }
            else
            {
                run.WaitFor(() => run.Shown is NoSubscriptionPage);
                // The prompt's cancel button is "Logs".
                run.Answer("");
                // The first Image is the logo whose tap opens the address prompt.
                run.TapView(run.Find<Image>().First());
            }
            run.WaitFor(() => run.Shown is LogPage && run.Texts().Any(t => t.Contains("MainActivity:OnCreate")));
            // Opened from these pages, the log page has no toolbar items, so it offers no Send.
            Assert.Empty(run.Shown.ToolbarItems);
            // The page shows the log as it was read on opening, so the day's log file must start
            // with the page's single text, even though the file may have grown since.
            Assert.StartsWith(run.Texts().Single(), File.ReadAllText(FileLogger.DateFileName()));
        }
    }
}
