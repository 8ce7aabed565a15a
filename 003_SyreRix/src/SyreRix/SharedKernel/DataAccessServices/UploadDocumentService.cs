/*
 * Fetches a stop's upload form by querying the given link through the HTTP client from the
 * registered BradeTixHttpClientFactory, and maps the reply onto the nested view models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Services;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.DataAccessServices
{
    /// <summary>
    /// Reads the upload form behind a stop's "GetUploadDocument" link. The form's "UploadDocument"
    /// command takes the multipart upload that UploadManifestDocumentPage builds (Images,
    /// ManifestNumber, PaperworkType, ImageSource, ShowOnInvoice, Comment).
    /// </summary>
    public class UploadDocumentService
    {
        /// <summary>
        /// Only groups the reply's nested types; it holds no data of its own.
        /// </summary>
        public class Response
        {
            public class ViewModel
            {
                /// <summary>
                /// Initialised so a new instance starts with empty objects and lists rather than
                /// null.
                /// </summary>
                public OrderViewModel Order { get; set; } = new OrderViewModel();
                public DocumentViewModel Document { get; set; } = new DocumentViewModel();
                public IList<IDNameViewModel> DocumentTypes { get; set; } = new List<IDNameViewModel>();
                public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
            }

            public class OrderViewModel
            {
                public int ManifestNumber { get; set; }
            }

            public class DocumentViewModel
            {
                public long OriginalFileSize { get; set; }
            }
        }

        /// <summary>
        /// The factory is resolved from DependencyService on every call, so it must be registered
        /// before this runs.
        /// </summary>
        public static async Task<Response.ViewModel> Fetch(SitemapLink link)
        {
            return await DependencyService.Get<BradeTixHttpClientFactory>()
                .GetHttpClient()
                .QueryAsync<Response.ViewModel>(link);
        }
    }
}
