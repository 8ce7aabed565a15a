/*
 * List cell whose view is a new ManifestListItem for each cell.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.Manifests
{
    public class ManifestListCell : ViewCell {
        public ManifestListCell() {
            View = new ManifestListItem();
        }
    }
}
