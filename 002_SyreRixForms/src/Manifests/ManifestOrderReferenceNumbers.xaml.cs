/*
 * Page listing only the orders that have at least one reference number. The filtered list is
 * exposed as Orders and bound as the items of OrdersLayout.
 */
using System.Collections.Generic;
using System.Linq;
using SharedKernel.ManifestService;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using static SharedKernel.ViewModels.ReferenceNumberViewModels;

namespace SyreRix.Forms.Manifests
{
    public partial class ManifestOrderReferenceNumbers : ContentPage
    {
        public IList<ManifestViewModel.OrderViewModel> Orders { get; }
        public ManifestOrderReferenceNumbers(IList<ManifestViewModel.OrderViewModel> orders)
        {
            Orders = orders
                .Where(x => x.ReferenceNumbers.Any())
                .ToList();

            InitializeComponent();
            // Must follow InitializeComponent, which creates OrdersLayout from the XAML.
            BindableLayout.SetItemsSource(OrdersLayout, Orders);
        }
    }
}
