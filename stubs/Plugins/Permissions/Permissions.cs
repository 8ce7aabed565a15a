// Stand-in for Plugin.Permissions: statuses are the device's, held by the Xamarin.Essentials
// stand-in (Permissions.Statuses, settable by a run or a test); a request takes the user's answer
// (Permissions.RequestAnswer) when one is set and answers that status.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Essentials = Xamarin.Essentials;

namespace Plugin.Permissions.Abstractions
{
    /// <summary>
    /// Checks and requests both map the plugin's permission to a status name in Xamarin.Essentials'
    /// Permissions and convert its status back by name. A request first stores the set answer
    /// there, so later checks through either library see it.
    /// </summary>
    public enum Permission
    {
        Camera,
        Location,
        LocationAlways,
        Storage,
    }

    /// <summary>
    /// Only Denied and Granted here, where Plugin.Permissions also has Unknown, Disabled and
    /// Restricted.
    /// </summary>
    public enum PermissionStatus
    {
        Denied,
        Granted,
    }
}

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
        protected BasePermission(Permission permission)
        {
            Permission = permission;
        }

        public Permission Permission { get; }
    }

    public class LocationPermission : BasePermission
    {
        public LocationPermission() : base(Permission.Location)
        {
        }
    }

    public class LocationAlwaysPermission : BasePermission
    {
        public LocationAlwaysPermission() : base(Permission.LocationAlways)
        {
        }
    }

    public class CameraPermission : BasePermission
    {
        public CameraPermission() : base(Permission.Camera)
        {
        }
    }

    public class StoragePermission : BasePermission
    {
        public StoragePermission() : base(Permission.Storage)
        {
        }
    }

    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        /// <summary>Android's grant results are taken as object; statuses come from the device state.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults)
        {
        }

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new()
        {
            return CheckPermissionStatusAsync(new T().Permission);
        }

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(StatusOf(permission));
        }

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
        {
            return Task.FromResult(StatusOf(new T().Permission, true));
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                results[permission] = StatusOf(permission, true);
            }

            return Task.FromResult(results);
        }

        /// <summary>A request takes the user's answer (Essentials' RequestAnswer), as the device's own request does.</summary>
        static PermissionStatus StatusOf(Permission permission, bool request = false)
        {
            string name;
            switch (permission)
            {
                case Permission.Location:
                    name = nameof(Essentials.Permissions.LocationWhenInUse);
                    break;
                case Permission.LocationAlways:
                    name = "LocationAlways";
                    break;
                case Permission.Storage:
                    name = "StorageWrite";
                    break;
                default:
                    name = permission.ToString();
                    break;
            }

            if (request && Essentials.Permissions.RequestAnswer is Essentials.PermissionStatus answer)
                lock (Essentials.Permissions.Statuses)
                    Essentials.Permissions.Statuses[name] = answer;
            return (PermissionStatus)System.Enum.Parse(typeof(PermissionStatus), Essentials.Permissions.StatusOf(name).ToString());
        }
    }

    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }
}
