/*
 * Holds the profile page's values as plain properties. After setting them, the page calls
 * PropertiesChanged, whose empty property name makes bindings reread all of them. Trailers is the
 * only observable collection and reports its own adds and removes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using static SharedKernel.DriverProfileService.DriverServiceHistoryResponse;

namespace SyreRix.Forms
{
    /// <summary>
    /// Bound by MyProfilePage; its values are plain properties, pushed to the bindings by
    /// PropertiesChanged.
    /// </summary>
    public class ProfileViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsLoading { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Cell { get; set; }
        public string Status { get; set; }
        public string StatusDescription { get; set; }
        public string StatusColor { get; set; }
        public AssetViewModel Vehicle { get; set; }
        public ObservableCollection<AssetViewModel> Trailers { get; } = new ObservableCollection<AssetViewModel>();
        public bool ServiceHistoryVisible { get; set; }
        /// <summary>
        /// Replaced as a whole; a new list shows only after PropertiesChanged.
        /// </summary>
        public IList<ViewModelServiceHistory> ServiceHistories { get; set; }
        public bool CanConfirmInService { get; set; }
        public bool CanRequestOutOfService { get; set; }

        public void PropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        /// <summary>
        /// An asset's name and status. It raises no notifications, so changes to an item already on
        /// screen are not picked up.
        /// </summary>
        public class AssetViewModel
        {
            public string Name { get; set; }
            public string Status { get; set; }
        }
    }
}
