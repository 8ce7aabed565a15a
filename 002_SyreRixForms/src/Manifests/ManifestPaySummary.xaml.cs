/*
 * Builds a pay summary page listing pay lines and deduction lines, each fetched from its own link,
 * plus pay, deduction and net totals. LoadData starts both loads together and waits for both. Each
 * load stores its response in a field and queues one row view per item onto its own layout. Once
 * both have finished, LoadData totals pay as quantity times rate, sums the deduction amounts,
 * picks a currency for each, binds a PaySummaryViewModel and stops the net spinner. The static row
 * builders turn one item into a horizontal stack with a description label and an amount label.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.DataAccessServices;
using SharedKernel.Extensions;
using SharedKernel.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static SharedKernel.DataAccessServices.ManifestRateModels;


namespace SyreRix.Forms.Manifests
{
    public partial class ManifestPaySummary : ContentPage
    {
        public class PaySummaryViewModel
        {
            public CurrencyAmountViewModel PayTotal { get; set; }
            public CurrencyAmountViewModel DeductionTotal { get; set; }
            public CurrencyAmountViewModel NetTotal { get; set; }
        }

        /// <summary>
        /// Written by LoadPayItems and LoadDeductionItems and read by LoadData only after both have
        /// finished.
        /// </summary>
        private PayLineItemsResponse _pay;
        private DeductionLineItemsResponse _deductions;
        public SitemapLink PayItemsLink { get; }
        public SitemapLink DeductionItemsLink { get; }

        public ManifestPaySummary(SitemapLink payItemsLink, SitemapLink deductionItemsLink)
        {
            DeductionItemsLink = deductionItemsLink;
            PayItemsLink = payItemsLink;
            this.InitializeComponent();
            
            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        public async Task LoadData()
        {
            // Both queries run concurrently, each with its own spinner, and the totals below need
            // both responses.
            await Task.WhenAll(this.LoadPayItems(), this.LoadDeductionItems());

            // The currency is taken from the first pay line only, and later lines are not checked;
            // with no pay lines or a blank code the empty string is used.
            var payCurrency = this._pay.PayItems.Select(x => x.Currency).FirstOrDefault();
            payCurrency = string.IsNullOrWhiteSpace(payCurrency) ? "" : payCurrency;

            // Example: lines of 3 × 20.00 and 1 × 15.50 give 75.50, and an empty list sums to
            // zero.
            var payTotal = this._pay.PayItems.Sum(x => x.Quantity * x.Rate);

            var deductionCurrency = this._deductions.Deductions.Select(x => x.Currency).FirstOrDefault();
            // A blank or missing deduction currency falls back to the pay currency.
            deductionCurrency = string.IsNullOrWhiteSpace(deductionCurrency) ? payCurrency : deductionCurrency;

            // Example: deductions of 10.00 and 5.25 give 15.25, so with the pay example NetTotal
            // is 75.50 − 15.25 = 60.25, labelled with the pay currency even when deductions use
            // another.
            var deductionTotal = this._deductions.Deductions.Sum(x => x.Amount.Amount);


            Device.BeginInvokeOnMainThread(() =>
            {
                this.BindingContext = new PaySummaryViewModel()
                {
                    PayTotal = new CurrencyAmountViewModel(payTotal, payCurrency),
                    DeductionTotal = new CurrencyAmountViewModel(deductionTotal, deductionCurrency),
                    NetTotal = new CurrencyAmountViewModel(payTotal - deductionTotal, payCurrency)
                };
                // Only the net spinner is stopped here; the pay and deduction spinners were handed
                // to their own queries.
                this.NetLoading.IsRunning = false;
            });
        }

        public async Task LoadPayItems()
        {
            // Each load gets its own client from the factory instead of sharing one through a
            // field.
            var client = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            await client.QueryAsync(this.PayLoading, PayItemsLink, (PayLineItemsResponse response) =>
            {
                this._pay = response;
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Rows are appended and the layout is never cleared first, so calling
                    // LoadPayItems again adds a second set.
                    foreach (var item in this._pay.PayItems)
                    {
                        PayListLayout.Children.Add(GeneratePayItemView(item));
                    }
                });
                return Task.CompletedTask;
            });
        }

        public async Task LoadDeductionItems()
        {
            var client = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            await client.QueryAsync(this.DeductionLoading, DeductionItemsLink, (DeductionLineItemsResponse response) =>
            {
                this._deductions = response;
                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (var item in this._deductions.Deductions)
                    {
                        DeductionsListLayout.Children.Add(GenerateDeductionItemView(item));
                    }
                });
                return Task.CompletedTask;
            });
        }

        public static StackLayout GeneratePayItemView(PayLineItemsResponse.LineItemViewModel payItem)
        {
            var stack = new StackLayout() { Orientation = StackOrientation.Horizontal };
            // A null, empty or whitespace-only alternative description falls back to the rate
            // code's name.
            var description = string.IsNullOrWhiteSpace(payItem.AlternativeDescription) ? payItem.RateCode.Name : payItem.AlternativeDescription;
            stack.Children.Add(new Label()
            {
                Text = description,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });

            // The row shows the line amount, quantity times rate, not the unit rate itself.
            var lineAmount = new CurrencyAmountViewModel(payItem.Quantity * payItem.Rate, payItem.Currency); 
            stack.Children.Add(new Label()
            {
                Text = lineAmount.Display,
                HorizontalOptions = LayoutOptions.EndAndExpand
            });

            return stack;
        }

        /// <summary>
        /// Deduction rows show the type text as given and the amount's own Display, with no
        /// fallback when the type is blank.
        /// </summary>
        public static StackLayout GenerateDeductionItemView(DeductionLineItemsResponse.DeductionViewModel deductionItem)
        {
            var stack = new StackLayout() { Orientation = StackOrientation.Horizontal };
            stack.Children.Add(new Label()
            {
                Text = deductionItem.DeductionType,
                HorizontalOptions = LayoutOptions.StartAndExpand
            });

            stack.Children.Add(new Label()
            {
                Text = deductionItem.Amount.Display,
                HorizontalOptions = LayoutOptions.EndAndExpand
            });

            return stack;
        }
    }
}
