/*
 * Binds a stop and its contact. Only the two formatted numbers raise change notifications, so they
 * can be filled in after binding, while Stop and Contact show only what they held when the
 * bindings read them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.DataAccessServices;

namespace SyreRix.Forms.Manifests
{
    /// <summary>
    /// Bound by ManifestStopPage: the stop, and its contact with the formatted numbers, which
    /// arrive after the page is bound.
    /// </summary>
    public class ManifestStopPageViewModel : INotifyPropertyChanged
    {
        private string _contactPhoneNumber;
        private string _contactCellNumber;

        public event PropertyChangedEventHandler PropertyChanged;

        public GetOrderStop.ViewModel Stop { get; set; }

        public CustomerService.ContactResponse Contact { get; set; }

        public string ContactPhoneNumber
        {
            get => _contactPhoneNumber;
            set => Set(ref _contactPhoneNumber, value);
        }

        public string ContactCellNumber
        {
            get => _contactCellNumber;
            set => Set(ref _contactCellNumber, value);
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged named after the calling property on every
        /// call, even when the value is unchanged.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
