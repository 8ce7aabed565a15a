/*
 * Shows a centred, already spinning activity indicator and nothing else; it has no buttons or
 * message handling, so other code must replace it.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.ErrorPages
{
    public class LoadingPage : ContentPage
    {
        public LoadingPage()
        {
            // IsRunning is set at construction, so the indicator animates from the moment the page
            // is shown, at a fixed 50 by 50 size.
            var ai = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IsRunning = true, WidthRequest = 50, HeightRequest = 50 };
            Content = new StackLayout
            {
                Padding = 8,
                Orientation = StackOrientation.Vertical, // vertical layout
                Children = {
                    new StackLayout {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children = { ai },
                    },
                }
            };
        }
    }
}
