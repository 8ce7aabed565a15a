/*
 * Exercises position tracking through the app and its Android service against the stub TMS: Update
 * results on the Position tab, the foreground PositionUpdateService and its notification actions,
 * the tracking switch and warning banner on About, and each push message type. The tests share
 * static test doubles such as Geolocation, Permissions, the build version and energy saver, and
 * restore them in finally blocks so later tests start from the same values. Server state is read
 * under the stub's lock and device tracking from the app's storage, so each step checks both sides
 * of a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Firebase.Messaging;
using SharedKernel.GlobalModels;
using SyreRix.Droid.Services.Location;
using SyreRix.Forms;
using SyreRix.Forms.UIHelpers;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;
using Context = Android.Content.Context;
using Switch = Xamarin.Forms.Switch;

namespace SyreRix.Tests
{
    /// <summary>Jobs 16–19: the Position tab, the background position service, tracking, push messages.</summary>
    public class JobsTrackingTests
    {
        /// <summary>
        /// The About banner text shown while device tracking is off; its presence tells which state
        /// the page shows.
        /// </summary>
        const string TrackingOff = "Tracking is disabled. Circle Mobile is not tracking your position.";

        static IStorageService Storage => DependencyService.Get<IStorageService>();

        /// <summary>
        /// An absent setting counts as tracking on.
        /// </summary>
        static bool DeviceTracking => Storage.Get(ApplicationProperties.IsTrackingEnabled, true);

        /// <summary>
        /// Reads the stub's state under its lock, since the app's requests change it on other
        /// threads.
        /// </summary>
        static T Tms<T>(AppRun run, Func<TmsStub.TmsState, T> read)
        {
            lock (run.Tms.State)
                return read(run.Tms.State);
        }

        static bool ServerTracking(AppRun run) => Tms(run, s => (bool)s.Carriers[0]["IsTrackingEnabled"]);

        /// <summary>Taps Update and closes the result alert, which must say the message.</summary>
        static void Update(AppRun run, string message)
        {
            // Only dialogs raised after this count are searched, so an older identical result
            // cannot satisfy the wait; Close is queued to dismiss the result alert.
            var shown = run.Dialogs.Count;
            run.Answer("Close").Tap("Update");
            run.WaitFor(() => run.Dialogs.Skip(shown).Contains("Position: " + message), what: message);
        }

        [Fact]
        public void PositionTab_ShowsThePositionAndEachResultOfUpdate()
        {
            var fix = Geolocation.Position;
            try
            {
                // The failure counter is static; starting it at zero makes the failed-updates row
                // read exactly one later.
                using var run = AppRun.Start(before: r => WarningState.PositionUpdateFailCount = 0);
                var page = (PositionPage)run.SelectTab("Position");
                var map = run.Find<Map>(page).Single();
                run.WaitFor(() => map.VisibleRegion != null, what: "the map");
                // The map centres on the device fix.
                Assert.Equal((32.7767, -96.797), run.OnMain(() => (map.VisibleRegion.Center.Latitude, map.VisibleRegion.Center.Longitude)));

                // The maps app opens at the position, also where the decimal separator is a comma.
                var opened = Launcher.Opened.Count;
                AppRun.InCulture("de-DE", () =>
                {
                    run.Answer("OK").TapView(page.FindByName<View>("MapIcon"));
                    run.WaitFor(() => Launcher.Opened.Count > opened, what: "the maps app");
                });
                // Under de-DE the query still uses dots for decimals and a comma between the two
                // numbers.
                Assert.Equal("?q=32.7767,-96.797", Uri.UnescapeDataString(Launcher.Opened.Last().Query));

                // The first update is sent; an immediate second is refused as not yet due.
                Update(run, "Your position was successfully sent to the TMS.");
                Assert.Equal(32.7767, Tms(run, s => (double)s.Positions.Single()["Lat"]));
                Update(run, "Cannot send position as it's not due yet.");

                // Next interval, without a fix.
                Storage.Delete(ApplicationProperties.TrackingLastUpdated);
                // Deleting TrackingLastUpdated above makes the update due again; with no fix it
                // fails before sending.
                Geolocation.Position = null;
                Update(run, "Unable to get position coordinates from device.");

                // The server fails on the next position (500).
                Geolocation.Position = fix;
                // A string in place of the positions list makes the stub answer the post with an
                // error, which the app counts as a failed update.
                lock (run.Tms.State)
                    run.Tms.State.Root["Positions"] = "down";
                Update(run, "Your position was sent to the TMS but their was a failure.");
                run.WaitFor(() => run.Texts(page).Contains("1 Position Update(s) have failed."), what: "the failed-updates row");

                // With device tracking off, Update reports that instead of sending.
                Storage.Set(ApplicationProperties.IsTrackingEnabled, false);
                Update(run, "Tracking is disabled.");
            }
            finally
            {
                Geolocation.Position = fix;
                WarningState.PositionUpdateFailCount = 0;
            }
        }

        /// <summary>
        /// Reads a private instance field by name, here to reach the service's handler and interval
        /// callback.
        /// </summary>
        static object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static void Press(Notification notification, string action) =>
            notification.Actions.Single(a => a.Title == action).ActionIntent.Send();

        /// <summary>
        /// Matches by prefix, only among dialogs shown after the given count, under the list's
        /// lock.
        /// </summary>
        static bool DialogSaid(int after, string text)
        {
            lock (AlertDialog.Shown)
                return AlertDialog.Shown.Skip(after).Any(d => d.Message.StartsWith(text));
        }

        [Fact]
        public void PositionUpdateService_SendsEachInterval_AndItsNotificationActionsWork()
        {
            // The carrier's tracking may not be switched off by the driver at first.
            using var run = AppRun.Start(before: r => { lock (r.Tms.State) r.Tms.State.Carriers[0]["AllowDisableTracking"] = false; });
            // The service starts on launch, so the test waits for it to register before reading
            // it.
            run.WaitFor(() => run.Context.RunningServices.ContainsKey(typeof(PositionUpdateService)), what: "the service");
            var service = run.OnMain(() => run.Context.RunningServices[typeof(PositionUpdateService)]);
            var notifications = (NotificationManager)run.Context.GetSystemService(Context.NotificationService);
            var notification = service.ForegroundNotification;
            // The title states the current interval of 5 minutes.
            Assert.Equal("Automatic position update occurring every 5 minutes", notification.ContentTitle);
            Assert.Equal(new[] { "Send Position Update", "Stop Tracking" }, notification.Actions.Select(a => a.Title));
            // The foreground notification is posted under the service's fixed ID and on a channel
            // that exists.
            Assert.Same(notification, notifications.Notifications[PositionUpdateService.ServiceRunningNotificationID]);
            Assert.True(notifications.Channels.ContainsKey(notification.ChannelId));

            // The interval's callback, run now on the service's handler instead of in five minutes.
            ((Handler)Field(service, "_handler")).Post((Action)Field(service, "_runnable"));
            run.WaitFor(() => Tms(run, s => s.Positions.Count) == 1, what: "the position");
            // The send holds a wake lock; waiting for its release shows the lock is not left held
            // after a send.
            var wakeLock = ((PowerManager)run.Context.GetSystemService(Context.PowerService)).WakeLocks.Single();
            run.WaitFor(() => !wakeLock.IsHeld, what: "the wake lock's release after the send");

            var shown = run.OnMain(() => AlertDialog.Shown.Count);
            // The notification action right after the timed send is refused as not yet due.
            Press(notification, "Send Position Update");
            run.WaitFor(() => DialogSaid(shown, "Cannot send position as it's not due yet."), what: "the result dialog");

            Press(notification, "Stop Tracking");
            // Stopping is refused while the carrier disallows it, and the service keeps running.
            run.WaitFor(() => DialogSaid(shown, "Dispatch has not allowed you to disable tracking."), what: "the dispatch dialog");
            Assert.True(run.OnMain(() => run.Context.RunningServices.ContainsKey(typeof(PositionUpdateService))));

            // Dispatch allows it; the cached home has expired, so the stop fetches it anew.
            lock (run.Tms.State)
                run.Tms.State.Carriers[0]["AllowDisableTracking"] = true;
            // Resetting the cache time makes the next Stop Tracking refetch the home and see the
            // new permission.
            HomeEntryService.LastUpdated = DateTime.MinValue;
            Press(notification, "Stop Tracking");
            run.WaitFor(() => !run.Context.RunningServices.ContainsKey(typeof(PositionUpdateService)), what: "the service to stop");
            Assert.False(wakeLock.IsHeld);
            // Stopping releases the wake lock and removes the service's notification.
            Assert.Empty(notifications.Notifications);
        }

        [Fact]
        public void PositionUpdateService_StartsOnADeviceBeforeApi26()
        {
            try
            {
                // SdkInt is static; 25 makes the service start on a version below 26, and finally
                // puts it back to Q for later tests.
                using var run = AppRun.Start(before: r => Build.VERSION.SdkInt = (BuildVersionCodes)25);
                // The service counts as started once its foreground notification exists.
                run.WaitFor(() => run.OnMain(() => run.Context.RunningServices.TryGetValue(typeof(PositionUpdateService), out var s) ? s.ForegroundNotification : null) != null, what: "the service's notification");
            }
            finally
            {
                Build.VERSION.SdkInt = BuildVersionCodes.Q;
            }
        }

        /// <summary>Flips the carrier's switch as the platform does when the user taps it.</summary>
        static void Flip(AppRun run, Page about, bool on) => run.OnMain(() =>
            ((IElementController)run.Find<Switch>(about).Single()).SetValueFromRenderer(Switch.IsToggledProperty, on));

        static bool SwitchOn(AppRun run, Page about) => run.OnMain(() => run.Find<Switch>(about).Single().IsToggled);

        [Fact]
        public void Tracking_SwitchesOnAbout_HomeFetch_AndTheWarningBanner()
        {
            try
            {
                using var run = AppRun.Start(before: r =>
                {
                    lock (r.Tms.State)
                        r.Tms.State.Carriers[0]["IsTrackingEnabled"] = false;
                    // Power saver on, no location support and notifications off each add a warning
                    // line to the About banner.
                    Battery.EnergySaverStatus = EnergySaverStatus.On;
                    Geolocation.Failure = new FeatureNotSupportedException();
                    ((NotificationManager)r.Context.GetSystemService(Context.NotificationService)).NotificationsEnabled = false;
                });
                // No carrier tracks: the home fetch turned device tracking off, and the banner says so.
                Assert.False(DeviceTracking);
                var about = run.SelectTab("About");
                run.WaitFor(() => run.Texts(about).Contains(TrackingOff), what: "the tracking row");
                Assert.Subset(run.Texts(about).ToHashSet(), new HashSet<string>
                {
                    "Location Services is not supported on this device.",
                    "Notifications are not enabled. They must be enabled for Circle Mobile to function correctly.",
                    "Battery Power Saver enabled. Circle Mobile might not operate or track GPS correctly",
                });

                // Enable turns tracking on at the server and on the device, and the switch
                // follows.
                run.Tap("Enable", about);
                run.WaitFor(() => !run.Texts(about).Contains(TrackingOff) && SwitchOn(run, about), what: "tracking on");
                Assert.True(ServerTracking(run) && DeviceTracking);

                // A blank reason, then cancel: the switch goes back on and nothing is sent.
                run.Answer("").Answer("OK");
                // The first prompt gets a blank reason, which raises an error alert closed by OK,
                // and the switch is turned back on.
                Flip(run, about, false);
                run.WaitForDialog("Tracking: You must specify a reason to disable tracking.");
                run.WaitFor(() => SwitchOn(run, about));
                var prompts = run.Dialogs.Count;
                // A null answer cancels the prompt; the switch returns on and the server flag is
                // untouched.
                run.Answer(null);
                Flip(run, about, false);
                run.WaitFor(() => run.Dialogs.Count > prompts && SwitchOn(run, about), what: "the cancelled prompt");
                Assert.True(ServerTracking(run));

                // A real reason disables tracking at the server and stores the reason there.
                run.Answer("Lunch break");
                Flip(run, about, false);
                run.WaitFor(() => !ServerTracking(run), what: "DisableTracking");
                Assert.Equal("Lunch break", Tms(run, s => (string)s.Carriers[0]["TrackingDisabledReason"]));

                // Location works but lacks the Always permission: the banner's re-check asks for it
                // and reloads the home, which turns device tracking off again.
                Geolocation.Failure = null;
                // Always location reads as denied until requested, and the request grants it.
                Permissions.Statuses["LocationAlways"] = PermissionStatus.Denied;
                Permissions.RequestAnswer = PermissionStatus.Granted;
                var tabs = run.Tabs;
                run.Tap("re-check", about);
                // The re-check rebuilds the tabs, seen as a new Tabs object.
                run.WaitFor(() => run.Tabs != null && run.Tabs != tabs, what: "the reloaded tabs");
                Assert.Equal(PermissionStatus.Granted, Permissions.StatusOf("LocationAlways"));
                Assert.False(DeviceTracking);
                // The About page is taken again from the new tabs, since the old one was replaced.
                about = run.SelectTab("About");
                run.WaitFor(() => run.Texts(about).Contains(TrackingOff) && run.Find<Switch>(about).Count == 1, what: "the tracking row");
                // With Always granted, no permission warning remains.
                Assert.DoesNotContain(run.Texts(about), t => t.Contains("could not be determined") || t.Contains("Always Location Permissions"));
                Assert.False(SwitchOn(run, about));

                // Turning the switch on enables tracking at the server and on the device again.
                Flip(run, about, true);
                run.WaitFor(() => ServerTracking(run) && !run.Texts(about).Contains(TrackingOff), what: "EnableTracking");
                Assert.True(DeviceTracking);
            }
            finally
            {
                Battery.EnergySaverStatus = EnergySaverStatus.Off;
                Geolocation.Failure = null;
                Permissions.Statuses.Clear();
                Permissions.RequestAnswer = null;
            }
        }

        [Fact]
        public void PushMessages_EachTypeDeliveredToTheMessagingService()
        {
            // Server tracking starts off, so the home fetch leaves device tracking off and the
            // pushes have something to switch.
            using var run = AppRun.Start(before: r => { lock (r.Tms.State) r.Tms.State.Carriers[0]["IsTrackingEnabled"] = false; });
            // Builds a data message with its NotificationType and at most one extra field; each
            // assertion follows its push directly, so delivery must be done when Deliver returns.
            void Push(string type, string key = null, string value = null)
            {
                var message = new Dictionary<string, string> { ["NotificationType"] = type };
                if (key != null)
                    message[key] = value;
                FirebaseMessaging.Deliver(message);
            }

            Assert.False(DeviceTracking);
            Push("EnableTracking");
            Assert.True(DeviceTracking);
            Push("PositionUpdate");
            Assert.Equal(1, Tms(run, s => s.Positions.Count));
            Push("DisableTracking");
            Assert.False(DeviceTracking);
            // Heartbeat calls the link it carries, which the stub counts.
            Push("Heartbeat", "Link", run.Tms.BaseUrl + "/heartbeat");
            Assert.Equal(1, Tms(run, s => s.Heartbeats.Count));
            // A payload without its key throws in the notification service; the messaging service logs it.
            Push("Heartbeat");
            Assert.True(run.OnMain(() => run.Activity.VerifyLogEntry("KeyNotFoundException")));
            // Enabling debugging stores the flag and a start time; disabling removes both keys.
            Push("EnableDebugging");
            Assert.True(Storage.Get<bool>(ApplicationProperties.ExceptionLessDebugging) && Storage.Get(ApplicationProperties.ExceptionLessDebuggingStartTime) != null);
            Push("DisableDebugging");
            Assert.True(Storage.Get(ApplicationProperties.ExceptionLessDebugging) == null && Storage.Get(ApplicationProperties.ExceptionLessDebuggingStartTime) == null);
            // The new interval must show on About in minutes.
            Push("UpdateTrackingInterval", "TrackingInterval", "10");
            var about = run.SelectTab("About");
            run.WaitFor(() => run.Texts(about).Contains("10 min"), what: "the interval on About");

            // A JWT from the stub, valid for one more minute, is pushed and stored as given.
            var jwt = Tms(run, s => s.IssueJwt(DateTime.UtcNow.AddMinutes(1)));
            Push("ReplaceJwt", "Jwt", jwt);
            Assert.Equal(jwt, Storage.Get(ApplicationProperties.Jwt));

            // Without a JWT every type is ignored; without a type the message is only logged.
            Storage.Set(ApplicationProperties.Jwt, "");
            // With the stored JWT empty, both pushes are ignored: the token stays empty and
            // tracking stays off.
            Push("ReplaceJwt", "Jwt", jwt);
            Push("EnableTracking");
            Assert.Equal("", Storage.Get(ApplicationProperties.Jwt));
            Assert.False(DeviceTracking);
            // A message without NotificationType is only logged, with its keys.
            FirebaseMessaging.Deliver(new Dictionary<string, string> { ["Silent"] = "1" });
            Assert.True(run.OnMain(() => run.Activity.VerifyLogEntry("RECEIVE NOTIFICATION: [\"Silent\"]")));
        }
    }
}
