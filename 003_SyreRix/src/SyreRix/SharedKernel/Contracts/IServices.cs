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
        HomeViewModel GetCachedHomeViewModel();
        int ActiveManifestCount { get; set; }
        bool HasActiveManifests();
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
        Task<SendPositionUpdateResult> SendPositionUpdate(FetchHomeOptions fetchHomeOptions = null);
        Task<SendPositionUpdateResult> SendPositionUpdate(double lat, double lng, FetchHomeOptions fetchHomeOptions = null);
        Task<SendPositionUpdateResult> SendPositionUpdate(SitemapCommand positionUpdateCommand, double lat, double lng);
        string GetResultMessage(SendPositionUpdateResult positionResult);
        (bool, SendPositionUpdateResult) PositionShouldUpdate();
    }

    public interface IMessageService
    {
        void Send<TSender>(TSender sender, string message) where TSender : class;
    }

    public interface INotificationService
    {
        void RegisterFirebaseToken(string deviceToken);
        bool IsPositionUpdateRequest(IDictionary<string, string> message);
        Task HandleNotification(IDictionary<string, string> message);
    }

    public interface ILegacyAuthenticationService
    {
        void MigrateAllAccounts(IEnumerable<Account> accountStoreAccounts);
        List<Account> GetAccounts();
        void Save(Account account);
        void SaveCredentials(string token, Guid accountId);
        Guid GetAnyAccountID();
        string GetAnyToken();
        bool HasAnyAccounts();
    }

    public interface IActivationService
    {
        string DefaultHost { get; set; }
        Task<bool> SendActivationFromBranchLink(string apiToken);
        Task<bool> SendActivationFromCode(Uri host, string activationCode);
        BearerTokenTypes AssetType(string assetType);
        Task Upgrade();
    }
}
