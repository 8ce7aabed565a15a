/*
 * Shows a manifest's pay-advance deduction figures and, when the response offers it, a toolbar
 * button for requesting an advance. LoadPayAdvance queries the link, keeps the result in
 * _payResponse, binds three currency amounts on the main thread and then calls
 * CreateAdvanceButton. That method adds the button only if a PayAdvance command is present.
 * Clicking it sends the command, clears the toolbar and reloads, so the button comes back only if
 * the refreshed response still carries the command. CreateAdvanceButton and GetAdvance both read
 * _payResponse, so a load must have finished first.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SharedKernel.Extensions;
using SharedKernel.ViewModels;
using System.Threading;
using System.Net.Http;

namespace SyreRix.Forms.Manifests
{
	public partial class ManifestPayAdvance : ContentPage
	{
        private readonly IBradeTixHttpClient _httpClient;
        private readonly SitemapLink _link;
        /// <summary>
        /// Last query result; replaced on every reload and read by the toolbar logic.
        /// </summary>
        private PayAdvanceResponseModel _payResponse;
        public ManifestPayAdvance (SitemapLink link)
		{
			_httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            _link = link;
            InitializeComponent ();

            LoadPayAdvance().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadPayAdvance()
        {
            await _httpClient.QueryAsync(this.LoadingIndicator, _link, (PayAdvanceResponseModel result) =>
            {
                _payResponse = result;
                Device.BeginInvokeOnMainThread(() =>
                {
                    // An anonymous object works because XAML bindings resolve Allowed, Total and
                    // Remaining by name through reflection, so renaming a member here breaks the
                    // binding without a compile error; all three amounts use the deduction
                    // currency's Name.
                    this.BindingContext = new
                    {
                        Allowed = new CurrencyAmountViewModel(result.DeductionTotalAllowed, result.DeductionCurrency.Name),
                        Total = new CurrencyAmountViewModel(result.DeductionTotal, result.DeductionCurrency.Name),
                        Remaining = new CurrencyAmountViewModel(result.DeductionAvailable, result.DeductionCurrency.Name),
                    };
                });
                // Runs on the callback's thread while the binding above is only queued; it relies
                // on _payResponse having been assigned first.
                CreateAdvanceButton();
                return Task.CompletedTask;
            });
        }

        private void CreateAdvanceButton()
        {
            // Exact, case-sensitive match on Rel; without such a command the toolbar is left
            // untouched.
            if (!this._payResponse.Commands.Any(x => x.Rel == "PayAdvance"))
            {
                return;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                var getAdvance = new ToolbarItem { Text = @"Get Advance" };
                getAdvance.Clicked += (sender, args) => this.GetAdvance(sender, args).FireAndForgetSafeAsync(new ErrorHandler());
                this.ToolbarItems.AddOrUpdate(getAdvance);
            });
        }

        private async Task GetAdvance(object sender, EventArgs e)
        {
            try
            {
                // Single throws when there are zero or several PayAdvance commands, and the catch
                // below reports that through DisplayUIError.
                var command = _payResponse.Commands.Single(x => x.Rel == "PayAdvance");
                // The completion callback queues the toolbar clear before reloading, and the main
                // thread runs queued work in order, so the old button is gone before the reload
                // can queue a new one.
                await this._httpClient.CommandHttpContent(this.LoadingIndicator, command, null, CancellationToken.None, async() =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        this.ToolbarItems.Clear();
                    });
                    await this.LoadPayAdvance();
                });
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(ex);
            }
        }
    }

    /// <summary>
    /// Response for the pay-advance link: the allowed, used and remaining deduction amounts, their
    /// currency, and the commands that decide whether the toolbar button appears.
    /// </summary>
    public class PayAdvanceResponseModel
    {
        public IDNameViewModel Manifest { get; set; }
        public decimal DeductionTotalAllowed { get; set; }
        public decimal DeductionTotal { get; set; }
        public decimal DeductionAvailable { get; set; }
        public IDNameViewModel DeductionCurrency { get; set; }
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
        public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
        public class ManifestResponseModel
        {
            public int ID { get; set; }
            public int ManifestNumber { get; set; }
        }
    }
}
