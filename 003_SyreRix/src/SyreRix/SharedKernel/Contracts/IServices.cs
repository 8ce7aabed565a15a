/*
 * Declares the app's service contracts: permissions, device location, home data with device and
 * heartbeat reports, tracking toggled per carrier or device-wide, and position updates that return
 * a SendPositionUpdateResult which GetResultMessage turns into text. It also covers messaging,
 * push token and notification handling, moving old accounts and saved credentials, and activation
 * by link or code. A position comes back as a Maybe, so an unavailable location is None rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Services;
using Plugin.Permissions;
using SharedKernel.Extensions;
using Xamarin.Auth;
using Xamarin.Essentials;

namespace SyreRix.SharedKernel.Contracts
{
    public interface IPermissionsService
    {
        /// <summary>
        /// Generic over a Plugin.Permissions BasePermission with a parameterless constructor, so
        /// the implementation can create the permission it checks or requests.
        /// </summary>
        Task<bool> HasPermissions<T>() where T : BasePermission, new();
        Task RequestPermissions<T>() where T : BasePermission, new();
    }

    public interface ILocationService
    {
        Task<Maybe<Location>> GetCurrentPosition();
        Task<LocationServicesStatuses> GetLocationServicesStatus();
        Task<bool> HasLocationPermission();
        Task<bool> HasLocationAlwaysPermission();
    }

    public interface IHomeService
    {
        Task<HomeViewModel> FetchHome(FetchHomeOptions options = null);
        Task<AppInfoResult> AppInfo();
        int ActiveManifestCount { get; set; }
        Task SendDeviceInfo();
        Task Heartbeat(string uri);
    }

    public interface ITracking
    {
        bool CanEnableOrDisableTracking(CarrierInfoViewModel carrier);
        void EnableTrackingOnDevice();
        Task EnableAllTracking(HomeViewModel home);
        bool CanDisableTracking(CarrierInfoViewModel carrier);
        bool CanDisableAllTracking(HomeViewModel home);
        void DisableTrackingOnDevice(HomeViewModel home);
        Task<bool> EnableTracking(HomeViewModel home, CarrierInfoViewModel carrier);
        Task<bool> DisableTracking(HomeViewModel home, CarrierInfoViewModel carrier, string reason);
        bool IsTrackingOnDevice();
    }

    public interface IPositionService
    {
        Task<SendPositionUpdateResult> SendPositionUpdate(SitemapCommand cmd);
        /// <summary>
        /// fetchHomeOptions defaults to null, so this overload can be called with no arguments,
        /// while the other needs the command to send to.
        /// </summary>
        Task<SendPositionUpdateResult> SendPositionUpdate(FetchHomeOptions fetchHomeOptions = null);
        string GetResultMessage(SendPositionUpdateResult positionResult);
    }

    public interface IMessageService
    {
        void Send<TSender>(TSender sender, string message) where TSender : class;
    }

    public interface INotificationService
    {
        void RegisterFirebaseToken(string deviceToken);
        Task HandleNotification(IDictionary<string, string> message);
    }

    public interface ILegacyAuthenticationService
    {
        void MigrateAllAccounts(IEnumerable<Account> accountStoreAccounts);
        void SaveCredentials(string token, Guid accountId);
    }

    public interface IActivationService
    {
        string DefaultHost { get; set; }
        Task<bool> SendActivationFromBranchLink(string apiToken);
        Task<bool> SendActivationFromCode(Uri host, string activationCode);
        Task Upgrade();
    }
}
