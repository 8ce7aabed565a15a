/*
 * Builds the default client: an HttpClient from the factory's unnamed configuration is passed to
 * the typed factory. The typed factory then creates the BradeTixHttpClient and fills its other
 * constructor arguments from the service provider.
 */
using System.Net.Http;
using Microsoft.Extensions.Http;

namespace SyreRix.SharedKernel.Services
{
    /// <summary>
    /// Seam through which BradeTixHttpClientExtensions builds clients. Assign
    /// BradeTixHttpClientExtensions.Implementation to replace it.
    /// </summary>
    public interface IHttpClientExtensions
    {
        IBradeTixHttpClient CreateClient(
            IHttpClientFactory httpClientFactory,
            ITypedHttpClientFactory<BradeTixHttpClient> typedHttpClientFactory);
    }

    public class HttpClientExtensions : IHttpClientExtensions
    {
        public IBradeTixHttpClient CreateClient(
            IHttpClientFactory httpClientFactory,
            ITypedHttpClientFactory<BradeTixHttpClient> typedHttpClientFactory)
        {
            // Each call gets a new HttpClient, so headers set on one client do not carry over to
            // another.
            var httpClient = httpClientFactory.CreateClient();
            return typedHttpClientFactory.CreateClient(httpClient);
        }
    }
}
