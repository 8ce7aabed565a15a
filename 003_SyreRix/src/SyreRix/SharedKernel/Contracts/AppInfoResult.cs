/*
 * Carries a snapshot of device state returned by IHomeService.AppInfo: battery level and saver
 * mode, network connection, push setup with its Firebase token, location service status, and
 * location, camera and storage permissions.
 */
using Xamarin.Essentials;

namespace SyreRix.SharedKernel.Contracts
{
    public class AppInfoResult
    {
        public double BatteryChargeLevel { get; set; }
        public bool BatteryEnergySaver { get; set; }
        public ConnectionProfile NetworkConnection { get; set; }
        public bool PushNotifications { get; set; }
        public string FirebaseToken { get; set; }
        public LocationServicesStatuses LocationServices { get; set; }
        public bool LocationAlwaysPermissions { get; set; }
        public bool LocationPermissions { get; set; }
        public bool CameraPermissions { get; set; }
        public bool StoragePermissions { get; set; }
    }
}
