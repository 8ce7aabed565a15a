/*
 * List cell whose view is a new OfferListItem for each cell.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.Manifests
{
    public class OfferListCell : ViewCell {

        public OfferListCell() {
            View = new OfferListItem();
        }

    }
}
