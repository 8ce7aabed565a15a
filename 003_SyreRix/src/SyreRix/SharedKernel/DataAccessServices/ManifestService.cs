using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Services;
using SharedKernel.ManifestService;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.DataAccessServices
{
    /// <summary>
    /// Reads a manifest and its stops through their sitemap links.
    /// </summary>
    public class ManifestService
    {
        /// <summary>
        /// Follows a trip's "Manifest" link.
        /// </summary>
        public static async Task<ManifestViewModel> FetchManifest(SitemapLink link)
        {
            return await DependencyService.Get<BradeTixHttpClientFactory>()
                .GetHttpClient()
                .QueryAsync<ManifestViewModel>(link);
        }

        /// <summary>
        /// Follows a manifest stop's "GetStop" link.
        /// </summary>
        public static async Task<GetOrderStop.ViewModel> FetchManifestStop(SitemapLink link)
        {
            return await DependencyService.Get<BradeTixHttpClientFactory>()
                .GetHttpClient()
                .QueryAsync<GetOrderStop.ViewModel>(link);
        }
    }
}
