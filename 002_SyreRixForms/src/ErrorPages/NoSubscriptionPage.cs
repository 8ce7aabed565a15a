/*
 * Builds, in code, the screen shown when the app is not activated: a logo, two messages, an
 * activation-code field and an Activate button inside a scroll view. Host starts as the activation
 * service's default and is where Activate sends the code. Tapping the logo opens a prompt that
 * either replaces Host, also saving it to storage as the home URL, or opens the log page. While
 * the activation request runs, Activate swaps the inputs for a spinner, and it broadcasts
 * "RefreshHome" on success.
 */
using System;
using System.Threading.Tasks;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.ErrorPages
{
    public class NoSubscriptionPage : ContentPage
    {
        private readonly Entry _activationInput;

        private ActivityIndicator _loading;
        private Button _activateButton;
        private Image _logo;

        /// <summary>
        /// Holds the scheme-and-host base address for activation; Activate builds it with new Uri,
        /// so it has to remain an absolute URI.
        /// </summary>
        public string Host { get; set; }
        public NoSubscriptionPage()
        {
            Host = DependencyService.Get<IActivationService>().DefaultHost;

            // Hidden until Activate runs; IsRunning is already true, so it animates as soon as it
            // becomes visible.
            _loading = new ActivityIndicator
            {
                IsRunning = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 50,
                HeightRequest = 50,
                IsVisible = false
            };

            // Uses a numeric keyboard and a 10-character limit; the text is passed to the
            // activation service as typed.
            _activationInput = new Entry
            {
                Keyboard = Keyboard.Numeric,
                Placeholder = "Activation Code",
                MaxLength = 10,
                ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
                HorizontalTextAlignment = TextAlignment.Center
            };

            _activateButton = new Button
            {
                Text = "Activate",
                BackgroundColor = Color.ForestGreen,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold
            };

            // The click starts Activate without awaiting it, so the handler returns at once while
            // the request continues.
            _activateButton.Clicked += (sender, args) => { Activate().ConfigureAwait(false); };

            _logo = new Image
            {
                Source = "about_logo.png",
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = 100,
                HeightRequest = 100
            };

            var logoTap = new TapGestureRecognizer();
            logoTap.Tapped += async (sender, args) =>
            {
                // The accept button is "OK" and the cancel button is "Logs", with the current Host
                // pre-filled; pressing cancel yields null.
                var host = await DisplayPromptAsync("Activation Configuration", "Specify the activation URL to Circle Mobile servers. This is an advanced option that should only be changed if requested by Circle Mobile support.", "OK", "Logs", null,-1,null, Host);

                // Logs
                if (string.IsNullOrWhiteSpace(host))
                {
                    // A null or blank answer, whether from pressing Logs or from clearing the
                    // field and pressing OK, opens the log page and leaves Host unchanged.
                    await Navigation.PushAsync(new LogPage());
                    return;
                }

                if (string.IsNullOrWhiteSpace(host) || !Uri.TryCreate(host, UriKind.Absolute, out var uri)) return;

                Host = $"{uri.Scheme}://{uri.Host}";
                // The stored home URL gets a trailing slash, while Host itself keeps none.
                DependencyService.Get<IStorageService>().Set(global::SharedKernel.GlobalModels.ApplicationProperties.HomeUrl, Host + "/");
            };

            _logo.GestureRecognizers.Add(logoTap);

            var scrollView = new ScrollView
            {
                Content = new StackLayout
                {
                    Children =
                    {
                        _logo,
                        new Label
                        {
                            Text = "Circle Mobile is not activated.",
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.StartAndExpand,
                            FontSize = 24,
                            HorizontalTextAlignment = TextAlignment.Center
                        },
                        new Label
                        {
                            Text = "Please enter your activation code.  If you do not have one, contact dispatch to send you an activation link or activation code.",
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            VerticalOptions = LayoutOptions.StartAndExpand,
                            FontSize = 24,
                            HorizontalTextAlignment = TextAlignment.Center
                        },
                        _loading,
                        _activationInput,
                        _activateButton
                    }
                }
            };


            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Padding = 10,
                Children =
                {
                    scrollView
                }
            };
        }

        private async Task Activate()
        {
            // Controls are changed only through BeginInvokeOnMainThread, because after the
            // ConfigureAwait(false) await below the method may resume on another thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                _loading.IsVisible = true;
                _activateButton.IsVisible = false;
                _activationInput.IsVisible = false;
            });


            var uri = new Uri(Host);
            var service = DependencyService.Get<IActivationService>();

            try
            {
                var activationResult = await service.SendActivationFromCode(uri, _activationInput.Text).ConfigureAwait(false);

                // A false result sends nothing, and the finally block simply shows the inputs
                // again.
                if (activationResult)
                {
                    MessagingCenter.Send(this, "RefreshHome");
                }
            }
            finally
            {
                // This runs in finally, so the field and button reappear and the spinner hides
                // even if the activation call throws.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _loading.IsVisible = false;
                    _activateButton.IsVisible = true;
                    _activationInput.IsVisible = true;
                });
            }
        }
    }
}
