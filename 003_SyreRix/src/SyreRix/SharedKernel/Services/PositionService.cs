/*
 * Decides whether a device position is due and sends it through the home's AddPosition command.
 * The overloads chain: the parameterless one reads the device location and calls the coordinates
 * overload, which fetches home, finds AddPosition and hands it to the command-and-coordinates
 * overload that sends; the command-only overload reads the location and skips the home lookup.
 * Each layer repeats PositionShouldUpdate, and the send re-checks it under a static lock, then
 * stores the send time under TrackingLastUpdated, which PositionShouldUpdate compares with the
 * tracking interval next time. Results come back as SendPositionUpdateResult values that
 * GetResultMessage turns into user text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SharedKernel.Extensions;
using SharedKernel.GlobalModels;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class PositionService : IPositionService
    {
        private readonly ILocationService _locationService;
        private readonly IStorageService _storageService;
        private readonly BradeTixHttpClientFactory _bradeTixHttpClientFactory;
        private readonly IMessageService _messageService;
        private readonly IHomeService _homeService;
        private readonly IDatabaseAccess _databaseAccess;
        private readonly ITracking _tracking;
        private readonly IFileLogger _logger;

        /// <summary>
        /// Static, so every instance, whether built by DependencyService or by Factory, shares one
        /// lock and at most one send runs at a time in the process.
        /// </summary>
        private static readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Resolves every dependency from DependencyService at construction time; the logger is
        /// taken from the resolved ILogManager rather than resolved directly.
        /// </summary>
        public PositionService()
        {
            _locationService = Xamarin.Forms.DependencyService.Get<ILocationService>();
            _storageService = DependencyService.Get<IStorageService>();
            _bradeTixHttpClientFactory = DependencyService.Get<BradeTixHttpClientFactory>();
            _messageService = DependencyService.Get<IMessageService>();
            _homeService = DependencyService.Get<IHomeService>();
            _databaseAccess = DependencyService.Get<IDatabaseAccess>();
            _tracking = DependencyService.Get<ITracking>();
            _logger = DependencyService.Get<ILogManager>().GetLogger();
        }

        private PositionService(ILocationService locationService, IStorageService storageService,
            BradeTixHttpClientFactory bradeTixHttpClientFactory, IMessageService messageService,
            IHomeService homeService, IDatabaseAccess databaseAccess, ITracking tracking, ILogManager logManager)
        {
            _locationService = locationService;
            _storageService = storageService;
            _bradeTixHttpClientFactory = bradeTixHttpClientFactory;
            _messageService = messageService;
            _homeService = homeService;
            _databaseAccess = databaseAccess;
            _tracking = tracking;
            _logger = logManager.GetLogger();
        }

        /// <summary>
        /// Factory is the only way to reach the private constructor, building an instance from
        /// explicit dependencies instead of DependencyService lookups.
        /// </summary>
        public static PositionService Factory(ILocationService locationService, IStorageService storageService,
            BradeTixHttpClientFactory bradeTixHttpClientFactory, IMessageService messageService,
            IHomeService homeService, IDatabaseAccess databaseAccess, ITracking tracking, ILogManager logManager)
        {
            return new PositionService(locationService, storageService, bradeTixHttpClientFactory, messageService,
                homeService, databaseAccess, tracking, logManager);
        }

        /// <summary>
        /// Sends a position update using the command provided 
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public async Task<SendPositionUpdateResult> SendPositionUpdate(SitemapCommand cmd)
        {
            // Check position update requirements
            (bool shouldUpdate, SendPositionUpdateResult positionUpdateValidationResult) = PositionShouldUpdate();
            // The gate runs before the location lookup, so no position is requested when tracking
            // is off or the interval has not passed.
            if (shouldUpdate == false)
            {
                _logger.Error("SendPositionUpdate:ShouldUpdate=False");
                return positionUpdateValidationResult;
            }

            // Check platform position services
            var positionMaybe = await _locationService.GetCurrentPosition();

            // Check for position
            var result = SendPositionUpdateResult.Success;
            // The first callback receives a position and the second handles none; both assign
            // result, which is why it starts as Success and is returned only after the await
            // finishes.
            await positionMaybe.Value(
                async position => { result = await SendPositionUpdate(cmd, position.Latitude, position.Longitude); },
                () =>
                {
                    _logger.Debug("UpdatePosition:PositionNotAvailable");
                    result = SendPositionUpdateResult.PositionUnavailable;
                    return Task.CompletedTask;
                });

            return result;
        }

        /// <summary>
        /// Gets platform location and sends position update for each driving opportunity
        /// </summary>
        /// <remarks>Use DependencyService to retrieve and use this service</remarks>
        public async Task<SendPositionUpdateResult> SendPositionUpdate(FetchHomeOptions fetchHomeOptions = null)
        {
            _logger.Debug("UpdatePosition:Start");

            // Check position update requirements
            (bool shouldUpdate, SendPositionUpdateResult positionUpdateValidationResult) = PositionShouldUpdate();
            if (shouldUpdate == false)
            {
                _logger.Error("UpdatePosition:ShouldUpdate=False");
                return positionUpdateValidationResult;
            }

            // Check that there is at least one account 
            if (string.IsNullOrEmpty(
                _storageService.Get(ApplicationProperties.Jwt)))
            {
                _logger.Debug("UpdatePosition:NoAccounts");
                // A missing or empty stored JWT is treated as no account; the final send checks
                // IsNullOrWhiteSpace, so a whitespace-only token passes here but is rejected
                // there.
                return SendPositionUpdateResult.NotRegistered;
            }

            // Check platform position services
            var positionMaybe = await _locationService.GetCurrentPosition();
            _logger.Debug("UpdatePosition:Start:GotPositionMaybe");

            // Check for position
            var result = SendPositionUpdateResult.Success;
            await positionMaybe.Value(async position =>
                {
                    _logger.Debug("UpdatePosition:PositionMaybe:Some");
                    // fetchHomeOptions is passed through unchanged to FetchHome in the coordinates
                    // overload.
                    result = await SendPositionUpdate(position.Latitude, position.Longitude, fetchHomeOptions);
                },
                () =>
                {
                    _logger.Debug("UpdatePosition:PositionNotAvailable");
                    result = SendPositionUpdateResult.PositionUnavailable;
                    return Task.CompletedTask;
                });

            return result;
        }

        /// <summary>
        /// Sends a position update to the TMS for each driving opportunity using the coordinates specified. 
        /// </summary>
        /// <remarks>Does not guard against running on same position as this is usually done by the UI</remarks>
        /// <param name="lat">Latitude</param>
        /// <param name="lng">Longitude</param>
        public async Task<SendPositionUpdateResult> SendPositionUpdate(double lat, double lng,
            FetchHomeOptions fetchHomeOptions = null)
        {
            _logger.Debug("SendPositionUpdate:Start");

            // Check position update requirements
            (bool shouldUpdate, SendPositionUpdateResult positionUpdateValidationResult) = PositionShouldUpdate();
            // Repeated because this overload is public and may be called directly with
            // coordinates, skipping the parameterless overload's gate.
            if (shouldUpdate == false)
            {
                _logger.Error("SendPositionUpdate:ShouldUpdate=False");
                return positionUpdateValidationResult;
            }

            _logger.Debug("SendPositionUpdate:RequiresUpdate");
            // Get home
            var home = await _homeService.FetchHome(fetchHomeOptions);

            // Matches commands whose Rel equals "AddPosition" with an ordinal, case-sensitive
            // comparison; finding none ends in CommandUnavailable.
            var addPositionMaybe = home.Commands.SingleOrMaybe(x => x.Rel.Equals("AddPosition"));
            if (addPositionMaybe.IsNone)
            {
                _logger.Error("SendPositionUpdate:CommandDoesNotExists");
                return SendPositionUpdateResult.CommandUnavailable;
            }

            _logger.Debug("SendPositionUpdate:CommandExists");
            // If a command was found
            return await addPositionMaybe.Value(async cmd =>
                {
                    _logger.Debug("AddPositionMaybe:Some");
                    // The matched command and the given coordinates go to the overload that holds
                    // the lock and performs the send.
                    return await SendPositionUpdate(cmd, lat, lng);
                },
                () =>
                {
                    _logger.Debug("AddPositionMaybe:None");
                    return Task.FromResult(SendPositionUpdateResult.CommandUnavailable);
                });
        }

        /// <summary>
        /// Gets platform message that can be displayed to the the user
        /// </summary>
        /// <param name="positionResult"></param>
        /// <returns></returns>
        public string GetResultMessage(SendPositionUpdateResult positionResult)
        {
            // Each listed result has its own text; any value outside these cases, such as one cast
            // from an unknown integer, gets the generic fallback instead of throwing.
            switch (positionResult)
            {
                case SendPositionUpdateResult.Success:
                    return "Your position was successfully sent to the TMS.";
                case SendPositionUpdateResult.CommandUnavailable:
                    return "Your profile is not configured to send any positions at the moment.";
                case SendPositionUpdateResult.Failure:
                    return "Your position was sent to the TMS but their was a failure.";
                case SendPositionUpdateResult.NotDue:
                    return "Cannot send position as it's not due yet.";
                case SendPositionUpdateResult.NotRegistered:
                    return "No accounts have been registered for this device.";
                case SendPositionUpdateResult.PositionUnavailable:
                    return "Unable to get position coordinates from device.";
                case SendPositionUpdateResult.NoManifest:
                    return "No active manifests. No need to send a position.";
                case SendPositionUpdateResult.TrackingDisabled:
                    return "Tracking is disabled.";
                default:
                    return "Unable to send your position.";
            }
        }

        /// <summary>
        /// Sends position update using the provided command and coordinate
        /// </summary>
        /// <param name="positionUpdateCommand">Command to send position to</param>
        /// <param name="lat">Latitude</param>
        /// <param name="lng">Longitude</param>
        public async Task<SendPositionUpdateResult> SendPositionUpdate(SitemapCommand positionUpdateCommand, double lat,
            double lng)
        {
            _logger.Debug($"SendPositionUpdate:Start:{lat},{lng}");
            // The wait comes before the try so Release in finally runs only after the lock was
            // acquired. The gate and token check sit inside the lock: if two callers arrive
            // together, the second re-checks after the first stored TrackingLastUpdated and gets
            // NotDue.
            await _sendLock.WaitAsync();
            try
            {
                // Check position update requirements
                (bool shouldUpdate, SendPositionUpdateResult positionUpdateValidationResult) =
                    PositionShouldUpdate();
                if (shouldUpdate == false)
                {
                    _logger.Debug("SendPositionUpdate:ShouldUpdate=False");
                    return positionUpdateValidationResult;
                }

                // Checked again here because this overload is public and can be called with a
                // command directly.
                if (string.IsNullOrWhiteSpace(_storageService.Get(ApplicationProperties.Jwt)))
                    return SendPositionUpdateResult.NotRegistered;

                // Prepare request
                var position = new PositionUpdateCommand(lat, lng, DateTime.UtcNow);

                // Both branches below overwrite this value, so the initial Success is only a
                // placeholder.
                var returnValue = SendPositionUpdateResult.Success;
                // Send update
                var bradeTixHttpClient = _bradeTixHttpClientFactory.Any();
                try
                {
                    // If this throws, nothing is stored, so the interval is not restarted and the
                    // next call is immediately due again.
                    await bradeTixHttpClient.CommandAsync(positionUpdateCommand, position);

                    _logger.Debug($"SendPositionUpdate:Done:{lat},{lng}");
                    // Store the last position update
                    _storageService.Set<DateTime>(ApplicationProperties.TrackingLastUpdated,
                        position.PositionDateTime);

                    // PositionUpdateSucceeded is sent only after the timestamp is stored, so
                    // anything reacting to it and calling PositionShouldUpdate sees the new time.
                    _messageService.Send<PositionService>(this, "PositionUpdateSucceeded");
                    returnValue = SendPositionUpdateResult.Success;
                }
                catch (Exception)
                {
                    // Every exception from the send is caught and reported as Failure plus
                    // PositionUpdateFailed, so callers never see it; only the coordinates are
                    // logged.
                    _logger.Error($"SendPositionUpdate:Fail:{lat},{lng}");
                    _messageService.Send<PositionService>(this, "PositionUpdateFailed");
                    returnValue = SendPositionUpdateResult.Failure;
                }

                return returnValue;
            }
            finally
            {
                // Runs on every exit from the try, including the early NotDue and NotRegistered
                // returns, so the lock is not left held.
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Should the position be updated
        /// </summary>
        /// <remarks>Run this before attempting to update the position</remarks>
        public (bool, SendPositionUpdateResult) PositionShouldUpdate()
        {
            // Reads settings and storage only and changes no state, so calling it again in each
            // overload has no side effect beyond logging.
            _logger.Debug("PositionShouldUpdate:Start");
            // Check platform tracking
            if (!_tracking.IsTrackingOnDevice())
            {
                _logger.Debug("PositionShouldUpdate:Disabled");
                return (false, SendPositionUpdateResult.TrackingDisabled);
            }

            _logger.Debug("PositionShouldUpdate:Enabled");
            // Check when the las position update was sent
            var positionUpdateLast =
                _storageService.Get<DateTime>(ApplicationProperties.TrackingLastUpdated, DateTime.MinValue);
            // With no stored time the default DateTime.MinValue makes the difference enormous, so
            // a device with no stored time is due as soon as tracking is on.
            _logger.Debug($"PositionShouldUpdate:LastUpdated:{positionUpdateLast}");

            // Check the tracking interval
            var currentPositionInterval =
                _storageService.Get<int>(ApplicationProperties.TrackingInterval, TimeSpan.FromMinutes(5).Minutes);
            // The default TimeSpan.FromMinutes(5).Minutes is the minutes component, 5; the stored
            // interval is read and compared as whole minutes.
            _logger.Debug($"PositionShouldUpdate:Interval:{currentPositionInterval}");

            // calculate the time difference between now and last position update
            var now = DateTime.UtcNow;
            // Example with interval 5: last send 12:00:00 UTC and now 12:04:00 gives 4, not due;
            // now 12:05:30 gives 5.5, due. Exactly 5 is still not due because the test is strictly
            // greater.
            var diff = now.Subtract(positionUpdateLast).TotalMinutes;
            // The second item is always NotDue; callers use it only when the first is false, which
            // at this point can only mean the interval has not passed.
            _logger.Debug($"PositionShouldUpdate:Diff:{diff}");

            // Check if difference has fallen outside of interval
            return (diff > currentPositionInterval, SendPositionUpdateResult.NotDue);
        }
    }
}
