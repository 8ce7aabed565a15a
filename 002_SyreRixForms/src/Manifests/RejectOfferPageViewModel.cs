using System.Collections.Generic;
using System.ComponentModel;
using SyreRix.Core.Orders.Shared;

namespace SyreRix.Forms.Manifests
{
    /// <summary>
    /// Bound by RejectOfferPage: the reasons offered for the picker and the busy flag.
    /// </summary>
    public class RejectOfferPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<IDNameViewModel> Reasons { get; set; }
        public bool IsLoading { get; set; }

        public void PropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
