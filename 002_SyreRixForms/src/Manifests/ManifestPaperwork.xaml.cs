/*
 * Shows a manifest's paperwork in a list and opens a document link when an entry is tapped. The
 * constructor gets an HTTP client from the dependency service, wires the selection handler and
 * starts LoadData without awaiting it, so the page appears before any data arrives. LoadData
 * queries the paperwork link and, on the main thread, binds the returned list and shows the
 * empty-state label when the list is empty. OnSelection clears the selection after reading it,
 * which raises ItemSelected again with null, and its early return absorbs that second call.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms.Manifests
{
	public partial class ManifestPaperwork : ContentPage
	{
        private SitemapLink _paperworkLink;
		private readonly IBradeTixHttpClient _httpClient;

		public ManifestPaperwork(SitemapLink paperworkLink)
		{
			this._httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            _paperworkLink = paperworkLink;
			InitializeComponent();

			this.PaperworkListView.ItemSelected += OnSelection;
			LoadData().FireAndForgetSafeAsync(new ErrorHandler());
		}

		private async Task LoadData()
		{
            await this._httpClient.QueryAsync(PaperworkListView, _paperworkLink, (ManifestPaperworkModels.PaperworkResponse result) =>
            {
                // The callback may run off the UI thread, so ItemsSource and the label are only
                // touched inside BeginInvokeOnMainThread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    //Just set the itemsource
                    this.PaperworkListView.ItemsSource = result.Paperwork;
                    // The label is only ever made visible here and never hidden again.
                    if (!result.Paperwork.Any())
                    {
                        // Need to show no data panel
                        this.NoPaperworkLabel.IsVisible = true;
                    }
                });
                // The UI work is queued, not awaited, so this task can complete before the list is
                // bound.
                return Task.CompletedTask;
            });
		}

        void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return; //ItemSelected is called on deselection, which results in SelectedItem being set to null
            }
            var paperwork = (ManifestPaperworkModels.Paperwork)e.SelectedItem;
            ((ListView)sender).SelectedItem = null; // de-select.

            // Rel must equal DocumentDownload exactly, since string Equals is ordinal and
            // case-sensitive; the matched link's Href is handed to the device's URI handler, and
            // new Uri throws UriFormatException if that Href is not an absolute URI.
            paperwork.Links.SingleOrMaybe(x => x.Rel.Equals(@"DocumentDownload"))
                .Value((link) =>
                {
                    Device.OpenUri(new Uri(link.Href));
                });
        }
    }
    /// <summary>
    /// Shapes the paperwork query result and each row bound in the list.
    /// </summary>
    public static class ManifestPaperworkModels
    {
        public class PaperworkResponse
        {
            public IList<Paperwork> Paperwork { get; set; }
        }
        public class Paperwork
        {
            public string FileName { get; set; }
            public int Order { get; set; }
            public int? Manifest { get; set; }
            public string Type { get; set; }
            public bool Audited { get; set; }
            public bool OnInvoice { get; set; }
            public string Source { get; set; }
            public string CreatedBy { get; set; }
            public DateTime CreatedByDateTime { get; set; }
            public TimeZoneViewModel Timezone { get; set; }
            /// <summary>
            /// Recomputed on every read from CreatedByDateTime and Timezone, using pretty
            /// formatting without seconds; with no setter it is display-only.
            /// </summary>
            public string DateTimeString => CreatedByDateTime.FormatLocal(Timezone, DateTimeFormatOptions.Pretty, DateTimeFormatOptions.NoSeconds);
            /// <summary>
            /// Starts as an empty list so OnSelection's link lookup has a collection to search when
            /// nothing assigns Links.
            /// </summary>
            public IList<SitemapLink> Links { get; set; } = new List<SitemapLink>();
            public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
        }
    }
}
