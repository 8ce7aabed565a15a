using Xamarin.Forms;

namespace SyreRix.Forms
{
    /// <summary>
    /// An image drawn in one colour (icons on the banners, stop status icons); the platform's
    /// renderer applies TintColor.
    /// </summary>
    public class TintedImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintedImage), Color.Default);

        public Color TintColor
        {
            get => (Color)GetValue(TintColorProperty);
            set => SetValue(TintColorProperty, value);
        }
    }
}
