/*
 * Keeps a device-wide tracking flag in storage in step with per-carrier tracking on the server.
 * EnableTracking and DisableTracking look for a carrier command whose Rel is "EnableTracking" or
 * "DisableTracking" and send it through the HTTP client factory. They then set or clear the device
 * flag depending on whether that call succeeded. Each change of the flag also broadcasts
 * TrackingEnabled or TrackingDisabled through MessagingCenter. The Can* methods answer from the
 * carrier's flags and commands without sending any request.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SharedKernel.Extensions;
using SharedKernel.GlobalModels;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class Tracking : ITracking
    {
        private readonly IStorageService _storageService;
        private readonly BradeTixHttpClientFactory _httpClientFactory;
        public Tracking()
        {
            _storageService = DependencyService.Get<IStorageService>();
            _httpClientFactory = DependencyService.Get<BradeTixHttpClientFactory>();
        }
        private Tracking(IStorageService storageService,
                                         BradeTixHttpClientFactory bradeTixHttpClientFactory)
        {
            _storageService = storageService;
            _httpClientFactory = bradeTixHttpClientFactory;
        }
        public static Tracking Factory(IStorageService storageService, BradeTixHttpClientFactory bradeTixHttpClientFactory)
        {
            return new Tracking(storageService, bradeTixHttpClientFactory);
        }

        public bool CanEnableOrDisableTracking(CarrierInfoViewModel carrier) => carrier.CanEnableOrDisableTracking;
        /// <summary>
        /// TrackingEnabled is sent only when the flag actually changes. An unset flag reads as
        /// true, so on a fresh store this does nothing.
        /// </summary>
        public void EnableTrackingOnDevice()
        {
            if (!IsTrackingOnDevice())
            {
                _storageService.Set<bool>(ApplicationProperties.IsTrackingEnabled, true);
                MessagingCenter.Send<Tracking>(this, "TrackingEnabled");
            }
        }
        /// <summary>
        /// Carriers are handled one after another; each request is awaited before the next one
        /// starts.
        /// </summary>
        public async Task EnableAllTracking(HomeViewModel home)
        {
            foreach (var item in home.Carriers)
            {
                await EnableTracking(home, item);
            }
        }

        public bool CanDisableTracking(CarrierInfoViewModel carrier) => carrier.Commands.SingleOrMaybe(x => x.Rel == "DisableTracking").IsSome;
        /// <summary>
        /// An empty carrier list returns true.
        /// </summary>
        public bool CanDisableAllTracking(HomeViewModel home)
        {
            foreach (var item in home.Carriers)
            {
                if (!item.Commands.Any(x => x.Rel == "DisableTracking")) {
                    return false;
                }
            }

            return true;
        }
        public void DisableTrackingOnDevice(HomeViewModel home)
        {
            if (IsTrackingOnDevice())
            {
                // The flag is cleared only when at least one carrier has tracking off. With
                // carriers [on, off] it is cleared; with [on, on] or an empty list it stays set.
                if (!home.Carriers.All(x => x.Tracking.IsTrackingEnabled))
                {
                    _storageService.Set<bool>(ApplicationProperties.IsTrackingEnabled, false);
                    MessagingCenter.Send<Tracking>(this, "TrackingDisabled");
                }
            }
        }

        public async Task<bool> EnableTracking(HomeViewModel home, CarrierInfoViewModel carrier)
        {
            // Tracking is already on at the server, so only the device flag is brought in line,
            // with no request sent.
            if(carrier.Tracking.IsTrackingEnabled)
            {
                EnableTrackingOnDevice();
                return true;
            }
            var enableTrackingCommand = carrier.Commands.SingleOrMaybe(x => x.Rel == "EnableTracking");
            await enableTrackingCommand.Value(async command =>
            {
                if(await _httpClientFactory.Any().CommandAsync(command))
                {
                    EnableTrackingOnDevice();
                }
                else
                {
                    // A failed enable request tries to clear the device flag instead, subject to
                    // the carrier check in DisableTrackingOnDevice.
                    DisableTrackingOnDevice(home);
                }
            },
            () =>
            {
                return Task.CompletedTask;
            });

            // True means a matching command was found and sent, not that the server accepted it.
            return enableTrackingCommand.IsSome;
        }
        public async Task<bool> DisableTracking(HomeViewModel home, CarrierInfoViewModel carrier, string reason)
        {
            if (!carrier.Tracking.IsTrackingEnabled)
            {
                DisableTrackingOnDevice(home);
                return true;
            }
            var disableTrackingCommand = carrier.Commands.SingleOrMaybe(x => x.Rel == "DisableTracking");
            await disableTrackingCommand.Value(async command =>
            {
                // The reason is sent as an anonymous object with a single Reason property.
                if (await _httpClientFactory.Any().CommandAsync(command, new { Reason = reason }))
                {
                    DisableTrackingOnDevice(home);
                }
                else
                {
                    EnableTrackingOnDevice();
                }

            }, () => Task.CompletedTask);            
            return disableTrackingCommand.IsSome;
        }

        public bool IsTrackingOnDevice()
        {
            // Falls back to true when no value has been stored.
            return _storageService.Get<bool>(ApplicationProperties.IsTrackingEnabled, true);
        }
    }
}
