/*
 * Fetches the device's position through Xamarin.Essentials and reports the state of location
 * services, checking permissions first through the permissions service. Both constructors end in
 * Setup, which builds a retry-around-timeout Polly policy and stores it in _getPositionPolicy.
 * GetCurrentPosition runs each position request through that policy and turns every failure into
 * an empty Maybe. GetLocationServicesStatus makes the same GetPosition call without the policy and
 * maps the exception types it raises to LocationServicesStatuses values. The public constructor
 * resolves its dependencies from DependencyService, while Factory takes them as arguments.
 */
using SyreRix.SharedKernel.Contracts;
using Plugin.Permissions;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using Polly.Wrap;
using SharedKernel.Extensions;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class LocationService : ILocationService
    {
        private readonly ILogManager _logManager;
        private readonly IPermissionsService _permissionsService;

        /// <summary>
        /// Built once by Setup, which both constructors call, so GetCurrentPosition can rely on it
        /// being set.
        /// </summary>
        private AsyncPolicyWrap _getPositionPolicy = null;

        /// <summary>
        /// Serves as both the Polly timeout and the timeout inside the GeolocationRequest, so the
        /// platform request and the policy share the same 5-second limit.
        /// </summary>
        private readonly int timeoutSeconds = 5;

        public LocationService()
        {
            _logManager = DependencyService.Get<ILogManager>();
            _permissionsService = DependencyService.Get<IPermissionsService>();

            Setup();
        }
        private LocationService(ILogManager logManager, IPermissionsService permissionsService)
        {
            _logManager = logManager;
            _permissionsService = permissionsService;

            Setup();
        }
        public static LocationService Factory(ILogManager logManager, IPermissionsService permissionsService)
        {
            return new LocationService(logManager, permissionsService);
        }

        private void Setup()
        {
            // A pessimistic timeout stops waiting after 5 seconds even if the awaited call ignores
            // cancellation, and throws TimeoutRejectedException to the outer policy. The abandoned
            // geolocation task may still finish in the background.
            AsyncTimeoutPolicy asyncTimeoutPolicy = Policy
                .TimeoutAsync(
                    TimeSpan.FromSeconds(timeoutSeconds),
                    TimeoutStrategy.Pessimistic,
                    onTimeoutAsync: (context, timespan, task) =>
                    {
                        _logManager.GetLogger()
                                    .Error($"GetCurrentPosition:Timeout:{timespan}");
                        return Task.CompletedTask;
                    });

            // Three retries allow up to four attempts in all. The wrapped delegate catches its own
            // exceptions, so what reaches this policy is the timeout's rejection. A position that
            // never arrives therefore costs about 4 × 5 = 20 seconds before giving up.
            AsyncRetryPolicy asyncRetryPolicy = Policy
                .Handle<Exception>()
                .RetryAsync(
                    retryCount: 3,
                    onRetry: (result, time, ctx) =>
                    {
                        _logManager.GetLogger()
                                     .Error($"GetCurrentPosition:Retry:{time}:{result.GetType().Name}");
                    });

            // Retry is the outer policy, so each attempt gets a fresh 5-second timeout rather than
            // one timeout covering every retry.
            _getPositionPolicy = asyncRetryPolicy
                .WrapAsync(asyncTimeoutPolicy);
        }
        async Task<Location> GetPosition()
        {
            // Asks for medium accuracy. Xamarin.Essentials can return null here when no location
            // is available.
            return await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(timeoutSeconds)));
        }
        public async Task<Maybe<Location>> GetCurrentPosition()
        {
            _logManager.GetLogger().Debug("GetCurrentPosition:Start");

            // Checked before the policy runs, so a missing permission returns None at once, with
            // no prompt and no retries.
            if (!await _permissionsService.HasPermissions<LocationPermission>())
            {
                _logManager.GetLogger().Debug("GetCurrentPosition:NoPermission");
                return Maybe<Location>.None;
            }

            PolicyResult<Maybe<Location>> policyResult =
                await _getPositionPolicy.ExecuteAndCaptureAsync(
                async () =>
                {
                    try
                    {
                        var location = await GetPosition();

                        _logManager.GetLogger().Debug($"GetCurrentPosition:Done:{location?.Latitude},{location?.Longitude}");
                        // A null location becomes None instead of a Some holding null.
                        return Maybe<Location>.SomeWhenNotNull(location);
                    }
                    catch (FeatureNotSupportedException ex)
                    {
                        _logManager.GetLogger()
                                    .Error($"GetCurrentPosition:Error:{ex}", ex);
                        return Maybe<Location>.None;
                    }
                    catch (FeatureNotEnabledException ex)
                    {
                        _logManager.GetLogger()
                                    .Error($"GetCurrentPosition:Error:{ex}", ex);
                        return Maybe<Location>.None;
                    }
                    catch (PermissionException ex)
                    {
                        _logManager.GetLogger()
                                    .Error($"GetCurrentPosition:Error:{ex}", ex);
                        return Maybe<Location>.None;
                    }
                    catch (Exception ex)
                    {
                        _logManager.GetLogger()
                                    .Error($"GetCurrentPosition:Error:{ex}", ex);
                        return Maybe<Location>.None;
                    }
                });

            // When all retries time out, the Outcome is Failure and the final
            // TimeoutRejectedException is captured. It is reported here as None rather than
            // thrown.
            return policyResult.Outcome == OutcomeType.Successful ? policyResult.Result : Maybe<Location>.None;
        }
        public async Task<LocationServicesStatuses> GetLocationServicesStatus()
        {
            try
            {
                if (!await _permissionsService.HasPermissions<LocationPermission>())
                {
                    _logManager.GetLogger().Debug("GetLocationServicesStatus:NoPermission");
                    return LocationServicesStatuses.NoPermissions;
                }

                // Called for the exceptions Xamarin.Essentials raises when location is
                // unsupported, disabled or not permitted; the catch blocks below turn those into
                // statuses.
                var position = await GetPosition();
                // Basic permission is already known to be granted here, so this check separates
                // foreground-only access (NoAlwaysPermissions) from Active.
                if(!await HasLocationAlwaysPermission())
                {
                    return LocationServicesStatuses.NoAlwaysPermissions;
                }
                return LocationServicesStatuses.Active;
            }
            catch (FeatureNotSupportedException ex)
            {
                _logManager.GetLogger()
                            .Error($"GetLocationServicesStatus:Error:{ex}", ex);
                return LocationServicesStatuses.NotSupported;
            }
            catch (FeatureNotEnabledException ex)
            {
                _logManager.GetLogger()
                            .Error($"GetLocationServicesStatus:Error:{ex}", ex);
                return LocationServicesStatuses.NotEnabled;
            }
            catch (PermissionException ex)
            {
                _logManager.GetLogger()
                            .Error($"GetLocationServicesStatus:Error:{ex}", ex);
                return LocationServicesStatuses.NoPermissions;
            }
            catch (Exception ex)
            {
                // Any other exception type reports Unknown.
                _logManager.GetLogger()
                            .Error($"GetLocationServicesStatus:Error:{ex}", ex);
                return LocationServicesStatuses.Unknown;
            }
        }

        public async Task<bool> HasLocationPermission()
        {
            return await _permissionsService.HasPermissions<LocationPermission>();
        }
        public async Task<bool> HasLocationAlwaysPermission()
        {
            return await _permissionsService.HasPermissions<LocationAlwaysPermission>();
        }
    }
}
