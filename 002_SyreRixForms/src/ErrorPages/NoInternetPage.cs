/*
 * Tells the user the device is offline and offers one Retry button. The page does not test
 * connectivity itself and changes nothing on the device.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.ErrorPages
{
    public class NoInternetPage : ContentPage
    {
        public NoInternetPage()
        {
            var retryButton = new Button { Text = "Retry" };
            // Retry only broadcasts RefreshHome with this page as sender. A listener decides
            // whether the connection is back, and if nothing is subscribed the tap has no visible
            // effect.
            retryButton.Clicked += (sender, args) => MessagingCenter.Send(this, "RefreshHome");
            Content = new StackLayout
            {
                Padding = 8,
                Orientation = StackOrientation.Vertical, // vertical layout
                Children = {
                    new StackLayout {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children = {
                            new Label { Text = $"Your phone has no internet. Please check your cell coverage or try WiFi.", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize= 24, HorizontalTextAlignment = TextAlignment.Center },
                            retryButton,
                        },
                    }
                }
            };
        }
    }
}
