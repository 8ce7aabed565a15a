/*
 * Xamarin.Forms ContentView whose content is defined by its paired XAML markup.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.Manifests
{
    public partial class ManifestListItem : ContentView
    {
        /// <summary>
        /// InitializeComponent loads the XAML-declared child views into this instance.
        /// </summary>
        public ManifestListItem() =>
            InitializeComponent();
    }
}
