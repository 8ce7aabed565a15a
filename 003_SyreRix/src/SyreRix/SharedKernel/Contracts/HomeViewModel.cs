using System.Collections.Generic;
using System.ComponentModel;
using SyreRix.Core.Orders.Shared;

namespace SyreRix.SharedKernel.Contracts
{
    /// <summary>
    /// The home document: the rels the app may follow, its commands and the driver's carriers.
    /// </summary>
    public class HomeViewModel
    {
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
        public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
        public IList<CarrierInfoViewModel> Carriers { get; set; } = new List<CarrierInfoViewModel>();
        public PreferencesViewModel Preferences { get; set; }
    }

    public class PreferencesViewModel
    {
    }

    public class CarrierInfoViewModel
    {
        public string CarrierName { get; set; }
        public bool CanEnableOrDisableTracking { get; set; }
        public TrackingViewModel Tracking { get; set; } = new TrackingViewModel();
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
        public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
    }

    /// <summary>
    /// Notifies its change, so a switch bound to IsTrackingEnabled follows a reset from code.
    /// </summary>
    public class TrackingViewModel : INotifyPropertyChanged
    {
        bool _isTrackingEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsTrackingEnabled
        {
            get => _isTrackingEnabled;
            set
            {
                _isTrackingEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsTrackingEnabled)));
            }
        }
    }
}
