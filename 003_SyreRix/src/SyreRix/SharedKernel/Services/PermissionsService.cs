/*
 * Checks and requests runtime permissions through Plugin.Permissions' CrossPermissions, with the
 * permission chosen by the generic type argument. HasPermissions only reads the current status.
 * RequestPermissions may show the platform prompt and logs the status before and after.
 */
using SyreRix.SharedKernel.Contracts;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class PermissionsService : IPermissionsService
    {
        private readonly IFileLogger _logger;
        public PermissionsService()
        {
            _logger = DependencyService.Get<ILogManager>()
                                       .GetLogger();
        }
        private PermissionsService(ILogManager logManager)
        {
            _logger = logManager.GetLogger();
        }
        public static PermissionsService Factory(ILogManager logManager)
        {
            return new PermissionsService(logManager);
        }

        public async Task<bool> HasPermissions<T>() where T : BasePermission, new()
        {
            var current = await CrossPermissions.Current.CheckPermissionStatusAsync<T>();
            // Any status other than Granted, such as Denied, Restricted or Unknown, counts as
            // false.
            return current == PermissionStatus.Granted;
        }

        public async Task RequestPermissions<T>() where T : BasePermission, new()
        {
            try
            {
                var hasPermission = await CrossPermissions.Current.CheckPermissionStatusAsync<T>();
                _logger.Debug($"RequestPermissions:PreStatus:" + hasPermission.ToString());

                // The prompt is skipped when permission is already granted. The result is only
                // logged, so callers must call HasPermissions afterwards to learn the outcome.
                if (hasPermission != PermissionStatus.Granted)
                {
                    hasPermission = await CrossPermissions.Current.RequestPermissionAsync<T>();
                }

                _logger.Debug($"RequestPermissions:PostStatus:" + hasPermission.ToString());
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so to the caller a failed request looks the
                // same as a refusal.
                _logger.Error($"RequestPermissions:Error:{ex}", ex);
            }
        }
    }
}
