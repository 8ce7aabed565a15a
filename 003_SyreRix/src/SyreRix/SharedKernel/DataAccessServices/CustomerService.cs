/*
 * Fetches a stop contact: a client from the registered HTTP client factory queries the given
 * sitemap link and returns a ContactResponse.
 */
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Services;
using SharedKernel.ViewModels;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.DataAccessServices
{
    /// <summary>
    /// Reads a stop contact through its "GetCustomerContact" link.
    /// </summary>
    public class CustomerService
    {
        public class ContactResponse
        {
            public CustomerContact Contact { get; set; }
        }

        /// <summary>
        /// Resolves the factory through Xamarin.Forms DependencyService on every call, so the
        /// factory must be registered before this runs.
        /// </summary>
        public static async Task<ContactResponse> FetchContact(SitemapLink link)
        {
            return await DependencyService.Get<BradeTixHttpClientFactory>()
                .GetHttpClient()
                .QueryAsync<ContactResponse>(link);
        }
    }
}
