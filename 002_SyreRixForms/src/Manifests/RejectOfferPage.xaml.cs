/*
 * Shows a list of rejection reasons with an optional note and sends the chosen reason ID and note
 * through the supplied command over an HTTP client, returning to the navigation root when the
 * command succeeds. The view model holds the reasons and a loading flag, and each change is
 * followed by PropertiesChanged so bindings refresh.
 */
using System;
using System.Collections.Generic;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms.Manifests
{
    public partial class RejectOfferPage : ContentPage
    {
        private readonly SitemapCommand _command;
        private readonly RejectOfferPageViewModel _viewModel;
        private readonly IBradeTixHttpClient _httpClient;

        public RejectOfferPage(List<IDNameViewModel> reasons, SitemapCommand command)
        {
            _httpClient = DependencyService.Get<BradeTixHttpClientFactory>().Any();
            _command = command;
            _viewModel = new RejectOfferPageViewModel
            {
                Reasons = reasons
            };
            InitializeComponent();

            // The binding context is set after InitializeComponent so the XAML controls exist, and
            // PropertiesChanged then publishes the initial reasons.
            BindingContext = _viewModel;
            _viewModel.PropertiesChanged();
        }

        private async void Reject_OnClicked(object sender, EventArgs e)
        {
            // Loading starts before validation, but the early return for a missing reason still
            // passes through finally, which clears it.
            _viewModel.IsLoading = true;
            _viewModel.PropertiesChanged();

            try
            {
                var reason = (IDNameViewModel) Reason.SelectedItem;

                if (reason == null)
                {
                    await DisplayAlert("Error", "You must specify a reason.", "OK");
                    return;
                }

                var payload = new RejectPlanOfferPayload
                {
                    Reason = reason.ID,
                    Note = Comment.Text
                };

                // The page stays open when the command returns false; it only navigates on true.
                if (await _httpClient.CommandAsync(_command, payload))
                {
                    await Navigation.PopToRootAsync();
                }
            }
            catch (Exception exception)
            {
                // Errors are shown on this page, because an async void handler cannot pass them to
                // a caller.
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }
    }

    public class RejectPlanOfferPayload
    {
        public int Reason { get; set; }

        public string Note { get; set; } = "";
    }
}
