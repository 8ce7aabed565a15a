/*
 * Supplies Android's own HTTP handler through IHttpClientHandlerFactory, returning a new
 * AndroidClientHandler on every call rather than one shared instance.
 */
using System.Net.Http;
using SyreRix.SharedKernel.Contracts;
using Xamarin.Android.Net;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.HttpClientHandlerFactoryImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class HttpClientHandlerFactoryImplementation : IHttpClientHandlerFactory
    {
        /// <summary>
        /// Android's own HTTP stack.
        /// </summary>
        public HttpClientHandler GetHttpClientHandler()
        {
            return new AndroidClientHandler();
        }
    }
}
