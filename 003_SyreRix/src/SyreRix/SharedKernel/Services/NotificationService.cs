/*
 * Receives push-notification payloads as string dictionaries and turns them into local actions.
 * These include sending a position, switching tracking on or off, changing the tracking interval,
 * posting a heartbeat, toggling debug flags and replacing the stored JWT. HandleNotification
 * dispatches on the NotificationType entry, using the constants below as the expected values, and
 * acts only once a JWT is stored. Settings go through the storage service, tracking changes go to
 * ITracking and home data comes from IHomeService. RegisterFirebaseToken only writes the device
 * token to storage.
 */
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Helpers;
using Newtonsoft.Json;
using SharedKernel.GlobalModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// nameof makes each value equal its own identifier, so a payload must carry, for example,
        /// "PositionUpdate" exactly, including case, since the switch compares strings ordinally.
        /// </summary>
        public const string PositionUpdate = nameof(PositionUpdate);
        public const string EnableTracking = nameof(EnableTracking);
        public const string DisableTracking = nameof(DisableTracking);
        public const string UpdateTrackingInterval = nameof(UpdateTrackingInterval);
        public const string EnableDebugging = nameof(EnableDebugging);
        public const string DisableDebugging = nameof(DisableDebugging);
        public const string Heartbeat = nameof(Heartbeat);
        public const string ReplaceJwt = nameof(ReplaceJwt);

        private readonly IStorageService _storageService;
        private readonly IPositionService _positionService;
        private readonly IHomeService _homeService;
        private readonly IDatabaseAccess _databaseAccess;
        private readonly ITracking _tracking;
        private readonly IFileLogger _logger;


        public NotificationService()
        {
            _storageService = DependencyService.Get<IStorageService>();
            _positionService = DependencyService.Get<IPositionService>();
            _homeService = DependencyService.Get<IHomeService>();
            _databaseAccess = DependencyService.Get<IDatabaseAccess>();
            _tracking = DependencyService.Get<ITracking>();
            _logger = DependencyService.Get<ILogManager>()
                                       .GetLogger();
        }
        public static NotificationService Factory(IStorageService storageService,
                                                    IPositionService positionService,
                                                    IHomeService homeService,
                                                    IDatabaseAccess databaseAccess,
                                                    ITracking tracking,
                                                    ILogManager logManager)
        {
            return new NotificationService(storageService, positionService, homeService, databaseAccess, tracking, logManager);
        }
        private NotificationService(IStorageService storageService,
                                                    IPositionService positionService,
                                                    IHomeService homeService,
                                                    IDatabaseAccess databaseAccess,
                                                    ITracking tracking,
                                                    ILogManager logManager)
        {
            _storageService = storageService;
            _positionService = positionService;
            _homeService = homeService;
            _databaseAccess = databaseAccess;
            _tracking = tracking;
            _logger = logManager.GetLogger();
        }

        public void RegisterFirebaseToken(string deviceToken)
        {
            _storageService.Set(ApplicationProperties.FirebaseToken, deviceToken);
        }
        /// <summary>
        /// Returns false for a payload without a NotificationType key instead of throwing.
        /// </summary>
        public bool IsPositionUpdateRequest(IDictionary<string, string> message)
        {
            return message.ContainsKey("NotificationType") && message["NotificationType"] == NotificationService.PositionUpdate;
        }
        public async Task HandleNotification(IDictionary<string, string> message)
        {
            if (!message.ContainsKey("NotificationType"))
            {
                // For an untyped payload only the keys are logged, not the values.
                _logger.Error($"RECEIVE NOTIFICATION: Unknown");
                _logger.Error($"RECEIVE NOTIFICATION: " + JsonConvert.SerializeObject(message.Keys));
                return;
            }

            var jwt = _storageService.Get(ApplicationProperties.Jwt);


            // No stored JWT means every notification is dropped, ReplaceJwt included, until a
            // token is stored some other way.
            if (string.IsNullOrEmpty(jwt))
            {
                _logger.Debug($"NotificationService:HandleNotification:NoAccounts");
                return;
            }

            _logger.Debug($"RECEIVE NOTIFICATION: {message["NotificationType"]}");

            // A type that matches none of the cases is ignored, with nothing logged beyond the
            // debug line above.
            switch (message["NotificationType"])
            {
                // Only this case catches its own errors; exceptions from the other cases reach the
                // caller of HandleNotification.
                case PositionUpdate:
                    try
                    {
                        await _positionService.SendPositionUpdate();
                    }
                    catch (Exception ex)
                    {
                        UnhandledExceptionHandler.LogException(ex);
                    }
                    break;

                case DisableTracking:
                    {
                        // The home is fetched first because DisableTrackingOnDevice uses the
                        // carriers' tracking states to decide whether to clear the device flag.
                        var home = await _homeService.FetchHome();
                        _tracking.DisableTrackingOnDevice(home);
                    }
                    break;
                case EnableTracking:
                    _tracking.EnableTrackingOnDevice();
                    break;
                case UpdateTrackingInterval:
                    // Stores the raw string from the payload. The message must contain a
                    // TrackingInterval entry, or the dictionary indexer throws
                    // KeyNotFoundException.
                    _storageService.Set(ApplicationProperties.TrackingInterval, message["TrackingInterval"]);
                    break;
                case Heartbeat:
                    await _homeService.Heartbeat(message["Link"]);
                    break;
                case EnableDebugging:
                    _storageService.Set(ApplicationProperties.ExceptionLessDebugging, true);
                    // The start time is written with the flag, and DisableDebugging deletes both
                    // keys together, so the two stay paired.
                    _storageService.Set(ApplicationProperties.ExceptionLessDebuggingStartTime, DateTime.Now);
                    break;
                case DisableDebugging:
                    _storageService.Delete(ApplicationProperties.ExceptionLessDebugging);
                    _storageService.Delete(ApplicationProperties.ExceptionLessDebuggingStartTime);
                    break;
                case ReplaceJwt:
                    _storageService.Set(ApplicationProperties.Jwt, message["Jwt"]);
                    break;
            }
        }

    }
}
