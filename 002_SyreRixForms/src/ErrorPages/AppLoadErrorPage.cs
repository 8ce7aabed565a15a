/*
 * Builds a fallback page for when the home content could not be loaded. Retry, and a Configure
 * that saves a new address, both send the RefreshHome message with this page as sender and leave
 * the reaction to any subscriber. Configure first rewrites the stored home URL. Error Info pushes
 * a LogPage onto this page's navigation stack.
 */
using SyreRix.SharedKernel.Contracts;
using SharedKernel.Extensions;
using System;
using Xamarin.Forms;

namespace SyreRix.Forms.ErrorPages
{
    public class AppLoadErrorPage : ContentPage
    {
        public AppLoadErrorPage()
        {
            var retryButton = new Button { Text = "Retry" };
            retryButton.Clicked += (sender, args) => MessagingCenter.Send(this, "RefreshHome");
            var configureButton = new Button { Text = "Configure" };
            configureButton.Clicked += async (sender, args) =>
            {
                try
                {
                    var storage = DependencyService.Get<IStorageService>();
                    // Any exception from the storage lookup, the Uri constructor (for example a
                    // stored value that is not an absolute URI) or the prompt lands in the catch
                    // below, which shows one generic alert.
                    var uri = new Uri(storage.Get(global::SharedKernel.GlobalModels.ApplicationProperties.HomeUrl, null));
                    var origin = uri.Scheme + "://" + uri.Host;
                    var result = await this.DisplayPromptAsync("Configuration", "Specify the URL to Circle Mobile servers. This is an advanced option that should only be changed if requested by Circle Mobile support.", "OK", "Cancel", null, initialValue: origin);
                    // DisplayPromptAsync returns null on Cancel, so Cancel, blank input and text
                    // that is not an absolute URI all leave the setting unchanged and send
                    // nothing.
                    if (!string.IsNullOrWhiteSpace(result) && Uri.TryCreate(result, UriKind.Absolute, out var newUri))
                    {
                        // The saved value keeps only scheme and host plus a trailing slash, so a
                        // typed port or path is discarded.
                        storage.Set(global::SharedKernel.GlobalModels.ApplicationProperties.HomeUrl, newUri.Scheme + "://" + newUri.Host + "/");
                        MessagingCenter.Send(this, "RefreshHome");
                    }
                }
                catch (Exception)
                {
                    await this.DisplayAlert("Error", "Could not load configuration.", "OK");
                }
            };
            var viewErrorInfoButton = new Button { Text = "Error Info" };
            viewErrorInfoButton.Clicked += async (sender, args) =>
            {
                await Navigation.PushAsync(new LogPage(null));
            };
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
                            new Label { Text = $"Could not contact Circle Mobile servers.  Please try again.", HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, FontSize= 24, HorizontalTextAlignment = TextAlignment.Center },
                            retryButton,
                            configureButton,
                            viewErrorInfoButton
                        },
                    }
                }
            };
        }
    }
}
