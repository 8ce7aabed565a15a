/*
 * Loads and caches the home document from the server, reports device state back to it, and sends
 * heartbeats. FetchHome reads the stored home URL and runs one request at a time behind a static
 * semaphore. It keeps the result in static Data and LastUpdated, so all instances share a
 * five-minute cache, and each fresh result updates Preferences and switches device tracking on or
 * off. AppInfo gathers permission, battery and connectivity status, which SendDeviceInfo combines
 * with device details and posts through the home document's UpdateDeviceInfo command. Heartbeat
 * posts to a URI only when its host matches the home URL's host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Helpers;
using Newtonsoft.Json;
using Plugin.Permissions;
using SharedKernel.GlobalModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using DeviceType = SyreRix.SharedKernel.Contracts.DeviceType;

namespace SyreRix.SharedKernel.Services
{
    public class HomeEntryService : IHomeService
    {
        readonly IStorageService _storageService;
        readonly INetworkCarrier _networkCarrier;
        readonly BradeTixHttpClientFactory _bradeTixHttpClientFactory;
        readonly ILocationService _locationService;
        readonly IPermissionsService _permissionsService;
        readonly ITracking _tracking;
        readonly IDatabaseAccess _databaseAccess;
        readonly IFileLogger _logger;

        /// <summary>
        /// Static, so the cached home result and its UTC timestamp are shared by every
        /// HomeEntryService instance.
        /// </summary>
        public static HomeViewModel Data;
        public static DateTime LastUpdated;
        /// <summary>
        /// Per-instance copy of the last result this instance fetched over the network; it is not
        /// set when the static cache is returned.
        /// </summary>
        HomeViewModel _cacheHomeViewModel;
        
        public HomeEntryService()
        {
            _storageService = Xamarin.Forms.DependencyService.Get<IStorageService>();
            _networkCarrier = Xamarin.Forms.DependencyService.Get<INetworkCarrier>();
            _bradeTixHttpClientFactory = Xamarin.Forms.DependencyService.Get<BradeTixHttpClientFactory>();
            _locationService = Xamarin.Forms.DependencyService.Get<ILocationService>();
            _permissionsService = Xamarin.Forms.DependencyService.Get<IPermissionsService>();
            _tracking = Xamarin.Forms.DependencyService.Get<ITracking>();
            _databaseAccess = Xamarin.Forms.DependencyService.Get<IDatabaseAccess>();
            _logger = Xamarin.Forms.DependencyService.Get<ILogManager>().GetLogger();
        }

        /// <summary>
        /// Private and reached only through the static Factory method, which passes every
        /// dependency in directly instead of resolving it from the DependencyService.
        /// </summary>
        HomeEntryService(IStorageService storageService, INetworkCarrier networkCarrier, BradeTixHttpClientFactory bradeTixHttpClientFactory, ILocationService locationService, IPermissionsService permissionsService, ITracking tracking, IDatabaseAccess databaseAccess, ILogManager logManager)
        {
            _storageService = storageService;
            _networkCarrier = networkCarrier;
            _bradeTixHttpClientFactory = bradeTixHttpClientFactory;
            _locationService = locationService;
            _permissionsService = permissionsService;
            _tracking = tracking;
            _databaseAccess = databaseAccess;
            _logger = logManager.GetLogger();
        }

        public static HomeEntryService Factory(IStorageService storageService, INetworkCarrier networkCarrier, BradeTixHttpClientFactory bradeTixHttpClientFactory, ILocationService locationService, IPermissionsService permissionsService, ITracking tracking, IDatabaseAccess databaseAccess, ILogManager logManager)
        {
            return new HomeEntryService(storageService, networkCarrier, bradeTixHttpClientFactory, locationService, permissionsService, tracking, databaseAccess, logManager);
        }

        /// <summary>
        /// Static and overwritten with the Preferences of each freshly fetched home result.
        /// </summary>
        public static PreferencesViewModel Preferences { get; set; }

        /// <summary>
        /// Private overload that does the work, while the public overload chooses the client. The
        /// semaphore is released in finally on both the cached and the failing path.
        /// </summary>
        async Task<HomeViewModel> FetchHome(IBradeTixHttpClient httpClient, FetchHomeOptions options = null)
        {
            if (options == null)
            {
                options = new FetchHomeOptions();
            }

            _logger.Debug("FetchHome:Start");

            // Acts as a gate so that only one request is running at a time (the others
            // get queued).
            await _lock.WaitAsync();
            try
            {
                // Read inside the lock but before the cache check; the URL only matters when a
                // request is actually made.
                var homeUrl = _storageService.Get(ApplicationProperties.HomeUrl);

                // If we have data and it has not been five minutes since that data was updated, return that
                // data.
                if (Data != null && LastUpdated.AddMinutes(5) > DateTime.UtcNow && !options.Force)
                {
                    _logger.Debug("FetchHome:Using Existing Data");
                    return Data;
                }

                // Reached when Data is null, the cache is five or more minutes old, or Force is
                // set. For example, with LastUpdated at 10:00 UTC, a call at 10:04 returns Data,
                // while one at 10:05 fetches.
                var result = await httpClient.QueryAsync<HomeViewModel>(new SitemapLink("Home", homeUrl)
                {
                    Method = "GET",
                });

                _cacheHomeViewModel = result;

                _logger.Debug("FetchHome:Complete");

                // The timestamp and static Data change only after a successful query, so a failed
                // fetch leaves the previous cache and its age as they were.
                LastUpdated = DateTime.UtcNow;

                Data = result; // Updated the static;
                Preferences = result.Preferences; 

                // All is true for an empty Carriers list, so a home result with no carriers
                // disables tracking.
                if (result.Carriers.All(x => !x.Tracking.IsTrackingEnabled))
                {
                    _logger.Debug("FetchHome:DisableTracking");
                    _tracking.DisableTrackingOnDevice(result);
                }
                else
                {
                    _tracking.EnableTrackingOnDevice();
                }

                return result;
            }
            catch (Exception e)
            {
                // The exception is rethrown after logging, so callers of FetchHome still receive
                // the original failure.
                _logger.Fatal("FetchHome:Failed");
                _logger.Fatal($"FetchHome:ExceptionMessage:{e?.Message}");
                _logger.Fatal($"FetchHome:ExceptionStackTrace:{e?.StackTrace}");
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Throws NoAccountsException when no JWT is stored, before taking the lock or making any
        /// request.
        /// </summary>
        public async Task<HomeViewModel> FetchHome(FetchHomeOptions options = null)
        {
            if (!_bradeTixHttpClientFactory.HasAny())
            {
                throw new NoAccountsException();
            }

            return await FetchHome(_bradeTixHttpClientFactory.Any(), options);
        }

        public async Task<AppInfoResult> AppInfo()
        {
            // Resolved from the DependencyService on each call rather than held in a field.
            var device = Xamarin.Forms.DependencyService.Get<IDevice>();

            var firebaseToken = _storageService.Get(ApplicationProperties.FirebaseToken);
            var locationPermissions = await _locationService.HasLocationPermission();
            var locationAlwaysPermissions = await _locationService.HasLocationAlwaysPermission();
            var locationServices = await _locationService.GetLocationServicesStatus();
            var cameraPermissions = await _permissionsService.HasPermissions<CameraPermission>();
            var storagePermissions = await _permissionsService.HasPermissions<StoragePermission>();
            var pushNotifications = await device.HasPushNotifications();

            // When several profiles are active, the first match in the order Cellular, WiFi,
            // Ethernet, Bluetooth wins. For example, WiFi plus Cellular reports Cellular, and a
            // list with none of the four stays Unknown.
            var connections = Connectivity.ConnectionProfiles.ToArray();
            var connection = ConnectionProfile.Unknown;
            if (connections.Contains(ConnectionProfile.Cellular))
            {
                connection = ConnectionProfile.Cellular;
            }
            else if (connections.Contains(ConnectionProfile.WiFi))
            {
                connection = ConnectionProfile.WiFi;
            }
            else if (connections.Contains(ConnectionProfile.Ethernet))
            {
                connection = ConnectionProfile.Ethernet;
            }
            else if (connections.Contains(ConnectionProfile.Bluetooth))
            {
                connection = ConnectionProfile.Bluetooth;
            }

            return new AppInfoResult()
            {
                BatteryChargeLevel = Battery.ChargeLevel,
                BatteryEnergySaver = Battery.EnergySaverStatus == EnergySaverStatus.On,
                NetworkConnection = connection,
                PushNotifications = pushNotifications,
                FirebaseToken = firebaseToken,
                LocationServices = locationServices,
                LocationAlwaysPermissions = locationAlwaysPermissions,
                LocationPermissions = locationPermissions,
                CameraPermissions = cameraPermissions,
                StoragePermissions = storagePermissions,
            };
        }

        /// <summary>
        /// Returns null until this instance has completed a network fetch, even when the static
        /// Data is already populated.
        /// </summary>
        public HomeViewModel GetCachedHomeViewModel()
        {
            return _cacheHomeViewModel;
        }

        /// <summary>
        /// Set from outside this class; HasActiveManifests is true only for a count above zero.
        /// </summary>
        public int ActiveManifestCount { get; set; } = 0;

        public bool HasActiveManifests()
        {
            return ActiveManifestCount > 0;
        }

        public async Task SendDeviceInfo()
        {
            _logger.Debug("SendDeviceInfo:Start");
            // Uses the cached FetchHome path, so the command list may come from home data up to
            // five minutes old. With no stored JWT this throws NoAccountsException.
            var home = await FetchHome();
            // SingleOrDefault throws if the home document lists more than one UpdateDeviceInfo
            // command; when there is none, nothing is sent.
            var cmd = home.Commands.SingleOrDefault(x => x.Rel == "UpdateDeviceInfo");
            if (cmd == null)
            {
                _logger.Debug("SendDeviceInfo:NoCommand");
                return;
            }

            var appInfo = await AppInfo();
            var network = _networkCarrier.GetNetworkCarrier();

            // AppVersion joins version and build with a dot, so version 2.1 and build 45 give
            // 2.1.45. Every non-Android platform is reported as iOS, and LocationServices is true
            // only for the Active status.
            var model = new DeviceInfoCommandModel()
            {
                AppVersion = $"{Xamarin.Essentials.AppInfo.VersionString}.{Xamarin.Essentials.AppInfo.BuildString}",
                DeviceType = DeviceInfo.Platform.Equals(DevicePlatform.Android) ? DeviceType.Android : DeviceType.iOS,
                DeviceModel = DeviceInfo.Model,
                DeviceManufacturer = DeviceInfo.Manufacturer,
                DeviceName = DeviceInfo.Name,
                DeviceOperatingSystemVersion = DeviceInfo.VersionString,
                DeviceIdiom = DeviceInfo.Idiom.ToString(),
                DeviceCarrier = network,
                PushNotifications = appInfo.PushNotifications,
                FirebaseToken = appInfo.FirebaseToken,
                BatteryChargeLevel = appInfo.BatteryChargeLevel,
                BatteryEnergySaver = appInfo.BatteryEnergySaver,
                NetworkConnection = appInfo.NetworkConnection.ToString(),
                LocationPermissions = appInfo.LocationPermissions,
                LocationAlwaysPermissions = appInfo.LocationAlwaysPermissions,
                LocationServices = appInfo.LocationServices == LocationServicesStatuses.Active,
                CameraPermissions = appInfo.CameraPermissions,
                StoragePermissions = appInfo.StoragePermissions,
            };

            _logger.Debug("SendDeviceInfo:Send");
            await _bradeTixHttpClientFactory.Any().CommandAsync(cmd, model);
            _logger.Debug("SendDeviceInfo:Complete");
        }

        public enum DriverStopTimezone
        {
            StopLocal = 2722,
            Subscriber = 2723,
        }

        /// <summary>
        /// Static with a single slot, so FetchHome calls across all instances run one at a time.
        /// </summary>
        static SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

        public async Task Heartbeat(string uri)
        {
            _logger.Debug("Heartbeat:Start");

            // new Uri throws on a string that is not an absolute URI, and this happens before the
            // try below, so such a failure reaches the caller.
            var actualUri = new Uri(uri);
            var parsed = new Uri(_storageService.Get(ApplicationProperties.HomeUrl));

            // Only the hosts are compared; scheme, port and path may differ and the heartbeat is
            // still sent.
            if (actualUri.Host != parsed.Host)
            {
                _logger.Debug($"Heartbeat:DifferentHost:{actualUri.Host}:{parsed.Host}");
                return;
            }

            _logger.Debug("Heartbeat:Send");

            var client = _bradeTixHttpClientFactory.Any();
            try
            {
                // Posts with no body; a failed post is logged here and does not reach the caller.
                await client.CommandAsync(new SitemapCommand("Link", uri, "POST"), null);
            }
            catch (Exception e)
            {
                _logger.Fatal($"Heartbeat Failure: {e.Message} {e.StackTrace}");
            }

            _logger.Debug("Heartbeat:Complete");
        }

        public class HeartbeatCommandModel
        {
            public List<AccountsAccessTokens> Accounts { get; set; }
        }

        /// <summary>
        /// Payload that SendDeviceInfo posts through the UpdateDeviceInfo command.
        /// </summary>
        public class DeviceInfoCommandModel
        {
            public string AppVersion { get; set; }
            public DeviceType DeviceType { get; set; }
            public string DeviceModel { get; set; }
            public string DeviceManufacturer { get; set; }
            public string DeviceName { get; set; }
            public string DeviceOperatingSystemVersion { get; set; }
            public string DeviceIdiom { get; set; }
            public string DeviceCarrier { get; set; }
            public string FirebaseToken { get; set; }
            public bool LocationPermissions { get; set; }
            public bool LocationAlwaysPermissions { get; set; }
            public bool LocationServices { get; set; }
            public bool CameraPermissions { get; set; }
            public bool StoragePermissions { get; set; }
            public bool PushNotifications { get; set; }
            public double BatteryChargeLevel { get; set; }
            public bool BatteryEnergySaver { get; set; }
            public string NetworkConnection { get; set; }
        }

        /// <summary>
        /// Pairs an account ID with its access token and is the element type of
        /// HeartbeatCommandModel.Accounts.
        /// </summary>
        public class AccountsAccessTokens
        {
            public Guid AccountID { get; set; }
            public string AccessToken { get; set; }
        }
    }
}
