/*
 * Shows a "No Active Manifest" message below a WarningView, with a toolbar Refresh item that sends
 * RefreshHome. The warning view is tied to the page lifecycle. Each time the page appears, the
 * view subscribes and starts an unawaited render. When the page disappears, the view unsubscribes.
 */
using SyreRix.Forms.UIHelpers;
using SharedKernel.Extensions;
using Xamarin.Forms;

namespace SyreRix.Forms.ErrorPages
{
    public class NoManifestPage : ContentPage
    {
        /// <summary>
        /// Kept as a field so the lifecycle overrides reach the same instance that is placed in the
        /// layout.
        /// </summary>
        private readonly WarningView _locationWarning;

        public NoManifestPage()
        {
            ToolbarItems.Add(new ToolbarItem("Refresh", "ic_refresh_white.png", () => MessagingCenter.Send(this, "RefreshHome")));
            _locationWarning = new WarningView();
            Content = new StackLayout
            {
                Padding = 8,
                Orientation = StackOrientation.Vertical, // vertical layout
                Children =
                {
                    _locationWarning,
                    new StackLayout {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Children =
                        {
                            new Label { Text = "No Active Manifest", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize = 24, HorizontalTextAlignment = TextAlignment.Center }
                        },
                    }
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _locationWarning.Subscribe();
            // RenderWarning is started without awaiting, so OnAppearing returns before it
            // finishes. Subscribe has already run by then.
            _locationWarning.RenderWarning().FireAndForgetSafeAsync(new ErrorHandler());
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Matches the Subscribe in OnAppearing, so repeated appear and disappear cycles keep
            // subscribe and unsubscribe calls paired.
            _locationWarning.Unsubscribe();
        }
    }
}
