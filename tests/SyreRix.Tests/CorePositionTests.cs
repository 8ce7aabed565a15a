/*
 * Tests position updates, tracking switches and location status with services wired as the program
 * wires them: one storage, one HTTP factory over a FakeHandler, and one Tracking shared by
 * HomeEntryService and PositionService. Geolocation, Permissions and Connectivity expose static
 * settings that the tests use to force failures, stalls, denied permissions and connection
 * profiles. Dispose resets those settings along with the cached home, so no test leaks state into
 * the next. Requests that reach the network appear in _handler.Sent, which several tests check to
 * show that a call was or wasn't made.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SharedKernel.GlobalModels;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace SyreRix.Tests
{
    public class CorePositionTests : IDisposable
    {
        readonly IStorageService _storage = Fakes.Storage();
        readonly FakeHandler _handler = new FakeHandler();
        readonly Tracking _tracking;
        readonly LocationService _location = LocationService.Factory(Fakes.Log, PermissionsService.Factory(Fakes.Log));
        readonly PositionService _position;

        public CorePositionTests()
        {
            HomeEntryService.Data = null;
            _storage.Set(ApplicationProperties.HomeUrl, "http://127.0.0.1/home");
            // A non-blank JWT makes the device count as registered; tests that need it blank or
            // missing change it themselves.
            _storage.Set(ApplicationProperties.Jwt, "eyJhbGciOiJIUzI1NiJ9.e30.c2ln");
            var factory = Fakes.Factory(_storage, _handler);
            _tracking = Tracking.Factory(_storage, factory);
            var home = HomeEntryService.Factory(_storage, null, factory, _location, PermissionsService.Factory(Fakes.Log), _tracking, null, Fakes.Log);
            // PositionService gets the same home service and Tracking, so its home fetches and
            // tracking state go through the same storage and handler.
            _position = PositionService.Factory(_location, _storage, factory, MessageService.Factory(Fakes.Log), home, null, _tracking, Fakes.Log);
        }

        public void Dispose()
        {
            HomeEntryService.Data = null;
            Geolocation.Failure = null;
            Geolocation.Stalls = false;
            Permissions.Statuses.Clear();
        }

        /// <summary>
        /// Builds a carrier with tracking on or off and, when rel is given, a single command of
        /// that rel whose URL ends in rel.
        /// </summary>
        static CarrierInfoViewModel Carrier(bool tracking, string rel = null, string method = "POST") => new CarrierInfoViewModel
        {
            Tracking = { IsTrackingEnabled = tracking },
            Commands = rel == null ? new SitemapCommand[0] : new[] { new SitemapCommand(rel, "http://127.0.0.1/" + rel, method) },
        };

        /// <summary>
        /// Stores the last tracking update as a UTC time the given number of minutes ago.
        /// </summary>
        void LastUpdate(double minutesAgo) => _storage.Set(ApplicationProperties.TrackingLastUpdated, DateTime.UtcNow.AddMinutes(-minutesAgo));

        [Fact]
        public void PositionShouldUpdate_DueAfterTheStoredInterval()
        {
            // With no stored last update an update is due at once; the second item stays NotDue
            // even when the first is true.
            Assert.Equal((true, SendPositionUpdateResult.NotDue), _position.PositionShouldUpdate());

            // The default interval is five minutes: 5.05 minutes ago is due and 4.95 is not.
            LastUpdate(5.05);
            Assert.True(_position.PositionShouldUpdate().Item1);
            LastUpdate(4.95);
            Assert.Equal((false, SendPositionUpdateResult.NotDue), _position.PositionShouldUpdate());
            // The interval is stored as text in minutes; at 10, an update 9.95 minutes ago is not
            // yet due.
            _storage.Set(ApplicationProperties.TrackingInterval, "10");
            LastUpdate(9.95);
            Assert.False(_position.PositionShouldUpdate().Item1);
        }

        /// <summary>
        /// Each known failure gets its own message; any other value, such as 99, falls back to a
        /// generic one.
        /// </summary>
        [Theory]
        [InlineData(SendPositionUpdateResult.CommandUnavailable, "Your profile is not configured to send any positions at the moment.")]
        [InlineData(SendPositionUpdateResult.NotRegistered, "No accounts have been registered for this device.")]
        [InlineData(SendPositionUpdateResult.NoManifest, "No active manifests. No need to send a position.")]
        [InlineData((SendPositionUpdateResult)99, "Unable to send your position.")]
        public void GetResultMessage(SendPositionUpdateResult result, string message)
        {
            Assert.Equal(message, _position.GetResultMessage(result));
        }

        [Fact]
        public async Task SendPositionUpdate_NotRegisteredAndCommandUnavailable()
        {
            // The home answers {} with no commands, so there is no position command to call.
            _handler.Respond = _ => Fakes.Json("{}");
            Assert.Equal(SendPositionUpdateResult.CommandUnavailable, await _position.SendPositionUpdate(1, 2));

            // A blank JWT gives NotRegistered even when a command is supplied.
            _storage.Set(ApplicationProperties.Jwt, " ");
            Assert.Equal(SendPositionUpdateResult.NotRegistered, await _position.SendPositionUpdate(new SitemapCommand("AddPosition", "http://127.0.0.1/position", "POST"), 1, 2));
            _storage.Delete(ApplicationProperties.Jwt);
            Assert.Equal(SendPositionUpdateResult.NotRegistered, await _position.SendPositionUpdate());
            // Only the first call reached the handler; the two unregistered calls sent nothing.
            Assert.Single(_handler.Sent);
        }

        [Fact]
        public async Task Tracking_EmptyCarrierListKeepsDeviceTracking()
        {
            var home = new HomeViewModel();
            // Device tracking is switched off first, so the next assertion shows that
            // EnableAllTracking turned it back on with no carriers and no request.
            _tracking.DisableTrackingOnDevice(home);
            await _tracking.EnableAllTracking(home);
            Assert.True(_tracking.IsTrackingOnDevice());
            // CanDisableAllTracking holds while every carrier has a DisableTracking command, which
            // an empty list meets; adding one carrier without it makes it false.
            Assert.True(_tracking.CanDisableAllTracking(home));
            Assert.Empty(_handler.Sent);

            home.Carriers.Add(Carrier(false, "DisableTracking"));
            Assert.True(_tracking.CanDisableAllTracking(home));
            home.Carriers.Add(Carrier(false));
            Assert.False(_tracking.CanDisableAllTracking(home));
        }

        [Fact]
        public async Task Tracking_CommandsSwitchTheDevice_AFailedCommandTheOtherWay()
        {
            using var disabled = new Listener<Tracking>("TrackingDisabled");
            using var enabled = new Listener<Tracking>("TrackingEnabled");
            // Both carriers have GET commands: these calls send nothing to the handler and leave
            // the device switched opposite to the call, while each still returns true and raises
            // its message once.
            var off = Carrier(false, "EnableTracking", "GET");
            var on = Carrier(true, "DisableTracking", "GET");
            var home = new HomeViewModel { Carriers = { off } };

            Assert.True(await _tracking.EnableTracking(home, off));
            Assert.False(_tracking.IsTrackingOnDevice());
            Assert.True(await _tracking.DisableTracking(home, on, "lunch"));
            Assert.True(_tracking.IsTrackingOnDevice());
            Assert.Equal((1, 1), (disabled.Count, enabled.Count));
            Assert.Empty(_handler.Sent);

            // A POST DisableTracking sends the reason as JSON and switches device tracking off.
            Assert.True(await _tracking.DisableTracking(home, Carrier(true, "DisableTracking"), "lunch"));
            Assert.False(_tracking.IsTrackingOnDevice());
            Assert.Equal("{\"Reason\":\"lunch\"}", _handler.Sent.Single().Body);

            // A carrier without an EnableTracking command returns false and leaves the device off.
            Assert.False(await _tracking.EnableTracking(home, Carrier(false)));
            Assert.False(_tracking.IsTrackingOnDevice());
            Assert.True(await _tracking.EnableTracking(home, Carrier(false, "EnableTracking")));
            Assert.True(_tracking.IsTrackingOnDevice());
        }

        [Fact]
        public async Task LocationStatus_ForEachFailureAndPermission()
        {
            // Each failure from Geolocation maps to its own status, and a TimeoutException ends as
            // Unknown.
            Exception[] failures = { new FeatureNotSupportedException(), new FeatureNotEnabledException(), new PermissionException("no"), new TimeoutException() };
            var statuses = new LocationServicesStatuses[failures.Length];
            for (var i = 0; i < failures.Length; i++)
            {
                Geolocation.Failure = failures[i];
                statuses[i] = await _location.GetLocationServicesStatus();
            }
            Assert.Equal(new[] { LocationServicesStatuses.NotSupported, LocationServicesStatuses.NotEnabled, LocationServicesStatuses.NoPermissions, LocationServicesStatuses.Unknown }, statuses);

            Geolocation.Failure = null;
            Assert.Equal(LocationServicesStatuses.Active, await _location.GetLocationServicesStatus());
            // Permissions.Statuses is keyed by permission name; denying only LocationAlways gives
            // NoAlwaysPermissions, and denying LocationWhenInUse as well gives NoPermissions.
            Permissions.Statuses["LocationAlways"] = PermissionStatus.Denied;
            Assert.Equal(LocationServicesStatuses.NoAlwaysPermissions, await _location.GetLocationServicesStatus());
            Permissions.Statuses["LocationWhenInUse"] = PermissionStatus.Denied;
            Assert.Equal(LocationServicesStatuses.NoPermissions, await _location.GetLocationServicesStatus());
            // Without location permission GetCurrentPosition yields None instead of throwing.
            Assert.True((await _location.GetCurrentPosition()).IsNone);
        }

        [Fact]
        public async Task CurrentPosition_AStalledRequestTimesOutAndIsRetried()
        {
            // The position request now never completes on its own.
            Geolocation.Stalls = true;
            var position = _location.GetCurrentPosition();
            // The position must arrive within 20 seconds, so the stalled request has to time out
            // and a retry has to return a position.
            Assert.Same(position, await Task.WhenAny(position, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.True((await position).IsSome);
        }

        [Theory]
        [InlineData(new[] { ConnectionProfile.Bluetooth, ConnectionProfile.Ethernet }, ConnectionProfile.Ethernet)]
        [InlineData(new[] { ConnectionProfile.Bluetooth }, ConnectionProfile.Bluetooth)]
        [InlineData(new ConnectionProfile[0], ConnectionProfile.Unknown)]
        public async Task AppInfo_RanksTheConnection(ConnectionProfile[] profiles, ConnectionProfile expected)
        {
            // ConnectionProfiles is static, so it is saved here and restored in finally for the
            // other rows and tests.
            var before = Connectivity.ConnectionProfiles;
            try
            {
                using var run = AppRun.Start(activated: false);
                // Set after the start, so AppInfo reads these profiles when called: Ethernet
                // outranks Bluetooth, and no profile at all gives Unknown.
                Connectivity.ConnectionProfiles = profiles;
                Assert.Equal(expected, (await run.OnMain(() => DependencyService.Get<IHomeService>()).AppInfo()).NetworkConnection);
            }
            finally
            {
                Connectivity.ConnectionProfiles = before;
            }
        }
    }
}
