/*
 * Builds one offer row in code: a bold offer number, the order numbers, the first pickup and the
 * pay. Each is bound by name to the row's binding context, and the pickup and pay lines hide when
 * their Has flags are false.
 */
using Xamarin.Forms;
using static SyreRix.Forms.Manifests.ManifestListItemModels;

namespace SyreRix.Forms.Manifests
{
    /// <summary>
    /// One row of the offers list, bound to an offered Manifest.
    /// </summary>
    public class OfferListItem : ContentView
    {
        public OfferListItem()
        {
            var number = new Label { FontAttributes = FontAttributes.Bold };
            // The format wraps the number; for example, ManifestNumber 1234 shows "Offer #1234".
            number.SetBinding(Label.TextProperty, nameof(Manifest.ManifestNumber), stringFormat: "Offer #{0}");
            var orders = new Label();
            orders.SetBinding(Label.TextProperty, nameof(Manifest.OrderNumbersString));
            var firstPickup = new Label();
            firstPickup.SetBinding(Label.TextProperty, nameof(Manifest.FirstPickupString));
            firstPickup.SetBinding(IsVisibleProperty, nameof(Manifest.HasFirstPickup));
            var pay = new Label();
            pay.SetBinding(Label.TextProperty, nameof(Manifest.PayString));
            pay.SetBinding(IsVisibleProperty, nameof(Manifest.HasPay));

            var frame = new Frame
            {
                CornerRadius = 0,
                HasShadow = true,
                Padding = 8,
                Margin = new Thickness(0, 4),
                Content = new StackLayout { Spacing = 2, Children = { number, orders, firstPickup, pay } }
            };
            // As a dynamic resource, the frame's style follows the app's "FrameBackground"
            // resource even if that resource is replaced at run time.
            frame.SetDynamicResource(StyleProperty, "FrameBackground");
            Content = frame;
        }
    }
}
