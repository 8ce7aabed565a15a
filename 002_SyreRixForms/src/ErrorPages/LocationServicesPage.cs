/*
 * Asks the user to grant location access and offers three ways out. Accept checks the when-in-use
 * location permission, requests it only if it is not yet granted, then sends RefreshHome. Retry
 * sends RefreshHome directly. Deny only shows an explanatory alert and stays on the page. The page
 * never acts on the permission result itself, so what happens next is left to the RefreshHome
 * subscriber.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.Forms.ErrorPages
{
    public class LocationServicesPage : ContentPage
    {

        public LocationServicesPage()
        {
            var image = new Image { Source = "about_logo.png", HorizontalOptions = LayoutOptions.Center, WidthRequest = 100, HeightRequest = 100 };
            var acceptButton = new Button { Text = "ACCEPT", BackgroundColor = Color.ForestGreen, TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            acceptButton.Clicked += async (sender, args) =>
            {
                // Checking first avoids a second request when access is already granted;
                // RefreshHome is sent whatever the request returns, including a denial.
                if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                {
                    await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                }
                MessagingCenter.Send(this, "RefreshHome");
            };
            var denyButton = new Button { Text = "DENY" };
            denyButton.Clicked += (sender, args) =>
            {
                // The alert task is not awaited and offers a single dismiss button, so the handler
                // returns at once and nothing else happens.
                DisplayAlert("Location Data", $"Circle Mobile requires location data to function correctly even when the app is closed or not in use. Without accepting and enabling location permissions, Circle Mobile cannot be used.", "Cancel");
            };
            var retryButton = new Button { Text = "Retry" };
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
                        Children =  {
                            image,
                            new Label { Text = $"Circle Mobile collects location data to enable shipment tracking even when the app is closed or not in use.", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize= 24, HorizontalTextAlignment = TextAlignment.Center },
                            acceptButton,
                            denyButton,
                            retryButton
                        },
                    }
                }
            };
        }
    }
}
