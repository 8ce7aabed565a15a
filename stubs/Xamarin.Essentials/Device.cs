// Stand-in for Xamarin.Essentials (the device): the served package's portable build throws on
// every device call, and its Android build needs Android. The device state is plain static
// properties that a run or a test sets; defaults: Android, a GPS fix, WiFi with internet,
// battery 100 %, saver off, every permission granted.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string _name;

        DevicePlatform(string name)
        {
            _name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => _name == other._name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
        public override string ToString() => _name ?? "";
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public enum DeviceIdiom
    {
        Phone,
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform { get; set; } = DevicePlatform.Android;
        public static string VersionString { get; set; } = "13";
        public static string Manufacturer { get; set; } = "Generic";
        public static string Model { get; set; } = "Phone";
        public static string Name { get; set; } = "Android Phone";
        public static DeviceIdiom Idiom { get; set; } = DeviceIdiom.Phone;
    }

    public static class AppInfo
    {
        public static string VersionString { get; set; } = "1.0";
        public static string BuildString { get; set; } = "1";
    }

    public static class Platform
    {
        /// <summary>Android's activity and bundle are taken as object; nothing here needs them.</summary>
        public static void Init(object activity, object bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults)
        {
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public enum GeolocationAccuracy
    {
        Medium,
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message)
        {
        }
    }

    public static class Geolocation
    {
        /// <summary>The device's fix; null means the device has none.</summary>
        public static Location Position { get; set; } = new Location(32.7767, -96.797);

        /// <summary>When set, GetLocationAsync throws it, as a device does with location off.</summary>
        public static Exception Failure { get; set; }

        /// <summary>When set, the next request never answers, as a device's stuck request does.</summary>
        public static bool Stalls { get; set; }

        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (Stalls)
            {
                Stalls = false;
                return new TaskCompletionSource<Location>().Task;
            }

            if (Failure != null)
            {
                throw Failure;
            }

            if (Permissions.StatusOf(nameof(Permissions.LocationWhenInUse)) != PermissionStatus.Granted)
            {
                throw new PermissionException("LocationWhenInUse permission was not granted");
            }

            var position = Position;
            return Task.FromResult(position == null ? null : new Location(position.Latitude, position.Longitude));
        }
    }

    public enum ConnectionProfile
    {
        Unknown,
        Bluetooth,
        Cellular,
        Ethernet,
        WiFi,
    }

    public enum NetworkAccess
    {
        None,
        Internet,
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;
        public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; set; } = new[] { ConnectionProfile.WiFi };
    }

    public enum EnergySaverStatus
    {
        On,
        Off,
    }

    public static class Battery
    {
        public static double ChargeLevel { get; set; } = 1.0;
        public static EnergySaverStatus EnergySaverStatus { get; set; } = EnergySaverStatus.Off;
    }

    public static class Launcher
    {
        /// <summary>Every URI the app asked to open, oldest first.</summary>
        public static List<Uri> Opened { get; } = new List<Uri>();

        public static Task OpenAsync(Uri uri)
        {
            lock (Opened)
            {
                Opened.Add(uri);
            }

            Console.WriteLine($"Launcher: {uri}");
            return Task.CompletedTask;
        }
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
    }

    public static class Permissions
    {
        /// <summary>
        /// The device's permission statuses by permission name (LocationWhenInUse, LocationAlways,
        /// Camera, StorageWrite); a name not listed is granted. A request answers the status held
        /// here once RequestAnswer is applied.
        /// </summary>
        public static Dictionary<string, PermissionStatus> Statuses { get; } = new Dictionary<string, PermissionStatus>();

        public static PermissionStatus StatusOf(string name)
        {
            lock (Statuses)
            {
                return Statuses.TryGetValue(name, out var status) ? status : PermissionStatus.Granted;
            }
        }

        /// <summary>What the user answers when asked for a permission; null leaves its status as it is.</summary>
        public static PermissionStatus? RequestAnswer { get; set; }

        public abstract class BasePermission
        {
            public Task<PermissionStatus> CheckStatusAsync() => Task.FromResult(StatusOf(GetType().Name));

            public Task<PermissionStatus> RequestAsync()
            {
                if (RequestAnswer is PermissionStatus answer)
                    lock (Statuses)
                        Statuses[GetType().Name] = answer;
                return CheckStatusAsync();
            }
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().CheckStatusAsync();
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            return new TPermission().RequestAsync();
        }
    }
}
