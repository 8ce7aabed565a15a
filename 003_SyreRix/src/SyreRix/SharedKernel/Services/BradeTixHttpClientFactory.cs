/*
 * Builds IBradeTixHttpClient wrappers around one HttpClient that each factory instance creates
 * once, so the handler and default headers are set up a single time and then reused. The
 * parameterless constructor takes its collaborators from the Xamarin.Forms DependencyService,
 * while the static Factory method passes them in directly. Both constructors apply the stored JWT
 * as authorization when one is present. GetHttpClient applies it again on every call, so a token
 * stored after construction is picked up.
 */
using System.Net.Http;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SharedKernel.GlobalModels;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    /// <summary>
    /// Holds one HttpClient that every IBradeTixHttpClient it returns wraps, so handler, default
    /// headers and authorization are shared by all of them.
    /// </summary>
    public class BradeTixHttpClientFactory
    {
        readonly HttpClient _defaultHttpClient;
        readonly IDatabaseAccess _databaseAccess;
        readonly ILogManager _logManager;
        readonly HttpClientHandler _httpHandler;
        readonly IStorageService _storageService;

        public BradeTixHttpClientFactory()
        {
            _databaseAccess = Xamarin.Forms.DependencyService.Get<IDatabaseAccess>();
            _storageService = Xamarin.Forms.DependencyService.Get<IStorageService>();
            _logManager = Xamarin.Forms.DependencyService.Get<ILogManager>();

            // Android takes its handler from the platform-registered IHttpClientHandlerFactory;
            // every other platform uses a plain HttpClientHandler.
            _httpHandler = Xamarin.Essentials.DeviceInfo.Platform == Xamarin.Essentials.DevicePlatform.Android ? 
                Xamarin.Forms.DependencyService.Get<IHttpClientHandlerFactory>().GetHttpClientHandler() :
                new HttpClientHandler();

           _defaultHttpClient = new HttpClient(_httpHandler);
            _defaultHttpClient.SetDefaultHeaders();

            var jwt = _storageService.Get(ApplicationProperties.Jwt);
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                _defaultHttpClient.SetAuthorization(jwt);
            }
        }

        /// <summary>
        /// Private and reached only through the static Factory method; the handler is used as
        /// given, with no platform check.
        /// </summary>
        BradeTixHttpClientFactory(IDatabaseAccess databaseAccess, ILogManager logManager, IStorageService storageService, HttpClientHandler httpHandler)
        {
            _databaseAccess = databaseAccess;
            _logManager = logManager;
            _httpHandler = httpHandler;

            _defaultHttpClient = new HttpClient(httpHandler);
            _defaultHttpClient.SetDefaultHeaders();

            _storageService = storageService;
            var jwt = _storageService.Get(ApplicationProperties.Jwt);
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                _defaultHttpClient.SetAuthorization(jwt);
            }
        }

        public static BradeTixHttpClientFactory Factory(IDatabaseAccess databaseAccess, ILogManager logManager,
            IStorageService storageService, HttpClientHandler httpHandler)
        {
            return new BradeTixHttpClientFactory(databaseAccess, logManager, storageService, httpHandler);
        }

        /// <summary>
        /// True only when a non-blank JWT is stored; the state of the shared HttpClient is not
        /// consulted.
        /// </summary>
        public bool HasAny()
        {
            var jwt = _storageService.Get(ApplicationProperties.Jwt);
            return !string.IsNullOrWhiteSpace(jwt);
        }

        public IBradeTixHttpClient Any()
        {
            return GetHttpClient();
        }

        public IBradeTixHttpClient GetHttpClient()
        {
            // The token is read again on each call, so a JWT saved after construction is applied;
            // a blank token skips SetAuthorization and leaves whatever the client already had.
            var jwt = _storageService.Get(ApplicationProperties.Jwt);
            if (!string.IsNullOrWhiteSpace(jwt))
            {
                _defaultHttpClient.SetAuthorization(jwt);
            }
            // Each call returns a new wrapper, but every wrapper is built on the same
            // _defaultHttpClient instance.
            return new BradeTixHttpClient(_defaultHttpClient, _databaseAccess, _storageService, _logManager);
        }
    }
}
