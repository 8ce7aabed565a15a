/*
 * Renders the HyperLinkLabel as an Android TextView whose auto-link mask turns web addresses,
 * emails, phone numbers and map addresses in its text into tappable links. A new native view is
 * built from the label's text, color and size when the element is attached and again on every
 * property change.
 */
using Android.Content;
using Android.Text.Util;
using Android.Util;
using Android.Views;
using Android.Widget;
using SyreRix.Forms.UIHelpers;
using System.ComponentModel;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(HyperLinkLabel), typeof(SyreRix.Droid.Services.DependencyServices.HyperLinkLabelRenderer))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class HyperLinkLabelRenderer : LabelRenderer
    {
        private readonly Context context;

        public HyperLinkLabelRenderer(Context context) : base(context)
        {
            this.context = context;
        }

        void UpdateNativeControl()
        {
            var label = (HyperLinkLabel)Element;
            // The cast gives null when no element is attached, so no view is built.
            if (label == null) return;

            var textView = new TextView(context)
            {
                LayoutParameters = new ViewGroup.LayoutParams(
                    ViewGroup.LayoutParams.WrapContent,
                    ViewGroup.LayoutParams.WrapContent)
            };

            textView.SetTextColor(label.TextColor.ToAndroid());
            textView.AutoLinkMask = MatchOptions.All;
            textView.Text = label.Text;
            // Font size is read as density-independent pixels, so a label size of 14 gives 14 dp.
            textView.SetTextSize(ComplexUnitType.Dip, (float)label.FontSize);
            SetNativeControl(textView);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            UpdateNativeControl();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Label> e)
        {
            base.OnElementChanged(e);

            UpdateNativeControl();
        }
    }
}
