/*
 * Holds the about screen's values as plain auto-properties that raise nothing when set. A caller
 * fills them, then calls PropertiesChanged once; its empty property name tells each binding that
 * every property may have changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SyreRix.SharedKernel.Contracts;
using Xamarin.Essentials;

namespace SyreRix.Forms.ViewModels
{
    /// <summary>
    /// Bound by AboutPage: the device's state and the carriers with their tracking switches; its
    /// values are plain properties, pushed to the bindings by PropertiesChanged.
    /// </summary>
    public class AboutPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsLoading { get; set; }
        /// <summary>
        /// Get-only and observable: adding or removing carriers updates the bindings by itself
        /// without PropertiesChanged, and the collection object is never replaced.
        /// </summary>
        public ObservableCollection<CarrierInfoViewModel> Carriers { get; } = new ObservableCollection<CarrierInfoViewModel>();
        public bool PushNotifications { get; set; }
        public ConnectionProfile NetworkConnection { get; set; }
        public bool BatteryPowerSaver { get; set; }
        public string FirebaseToken { get; set; }
        public int PositionUpdateInterval { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue until a caller sets it.
        /// </summary>
        public DateTime PositionLastUpdated { get; set; }
        public LocationServicesStatuses LocationServices { get; set; }
        public bool LocationPermissions { get; set; }
        public bool LocationAlways { get; set; }
        public bool CameraPermissions { get; set; }
        public bool StoragePermissions { get; set; }

        public void PropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
