/*
 * Activates the app against a server and stores the resulting session. Each activation path posts
 * a request through an IBradeTixHttpClient and passes the returned Jwt and HomeUrl to Configure,
 * which writes both into the storage service. BradeTixHttpClient later reads that stored HomeUrl
 * when it handles 401 responses. The branch-link path takes the server from the stored HomeUrl,
 * while the code path takes it from the caller. Upgrade trades every locally stored account token
 * for a new session and then deletes those accounts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.GlobalModels;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class ActivationService : IActivationService
    {
        private readonly IFileLogger   _logger;
        private readonly IDatabaseAccess _databaseAccess;
        private readonly IStorageService _storageService;

        /// <summary>
        /// Used when no HomeUrl is stored yet, and as the base of the upgrade endpoint. Upgrade
        /// appends "/activate/upgrade" directly, so a trailing slash here would produce a double
        /// slash.
        /// </summary>
        public string DefaultHost { get; set; } = "https://activation.example";

        /// <summary>
        /// Resolves its collaborators from the Xamarin DependencyService, so they must be
        /// registered before this service is constructed.
        /// </summary>
        public ActivationService ()
        {
            _databaseAccess = DependencyService.Get<IDatabaseAccess>();
            _storageService = DependencyService.Get<IStorageService>();
            _logger = DependencyService.Get<ILogManager>().GetLogger();
        }

        /// <summary>
        /// Returns false instead of throwing. Failures before the request end quietly in the outer
        /// catch; one example is a blank HomeUrl together with an unparsable DefaultHost, which
        /// makes new Uri throw. Failures of the request itself also show a UI error.
        /// </summary>
        public async Task<Boolean> SendActivationFromBranchLink(string apiToken)
        {
            try
            {
                IBradeTixHttpClient client = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
                _logger.Debug("SendActivation:Start");

                var rootUrl = _storageService.Get(ApplicationProperties.HomeUrl);
                if (string.IsNullOrWhiteSpace(rootUrl) && Uri.TryCreate(DefaultHost, UriKind.Absolute, out var defaultUri))
                {
                    _storageService.Set(ApplicationProperties.HomeUrl, $"{defaultUri.Scheme}://{defaultUri.Host}/");
                    rootUrl = _storageService.Get(ApplicationProperties.HomeUrl);
                }

                var rootUri = new Uri(rootUrl);
                var host = $"{rootUri.Scheme}://{rootUri.Host}";
                
                SitemapCommand command = new SitemapCommand
                {
                    Method = "POST",
                    Href   = $"{host}/activate/link",
                };

                var body = new { ApiToken = apiToken };

                try
                {
                    var responseObj = await client.CommandAsync<ActivationViewModel>(command, body).ConfigureAwait(false);
                    // Configure always returns true, so true here means the request succeeded and
                    // both values were stored.
                    return Configure(responseObj.Jwt, responseObj.HomeUrl);
                }
                catch (Exception ex)
                {
                    UnhandledExceptionHandler.DisplayUIError(ex);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<Boolean> SendActivationFromCode(Uri host, String activationCode)
        {
            IBradeTixHttpClient client = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            SitemapCommand command = new SitemapCommand
            {
                Method = "POST",
                Href   = $"{host}activate/code",
            };

            var body = new { ActivationCode = activationCode };
            
            try
            {
                ActivationViewModel responseObj = await client.CommandAsync<ActivationViewModel>(command, body).ConfigureAwait(false);
                return Configure(responseObj.Jwt, responseObj.HomeUrl);
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(ex);
                return false;
            }
        }

        public BearerTokenTypes AssetType(String assetType)
        {
            // An unparsable string leaves num at 0, so null, "abc" and "0" all map to Driver. "3"
            // becomes (BearerTokenTypes)3, with no check that the enum defines that value.
            Int32.TryParse(assetType, out Int32 num);
            if (num == 0)
            {
                return BearerTokenTypes.Driver;
            }

            return (BearerTokenTypes)num;
        }

        /// <summary>
        /// Exceptions from the request propagate to the caller. DeleteAllItems runs only after
        /// Configure, so a failed request leaves the local accounts in place.
        /// </summary>
        public async Task Upgrade()
        {
            SitemapCommand command = new SitemapCommand
            {
                Method = "POST",
                Href   = $"{DefaultHost}/activate/upgrade",
            };

            _logger.Debug($"Upgrade:{command.Href}");
            IBradeTixHttpClient client = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();

            using (AccountDatabaseService db = new AccountDatabaseService(_databaseAccess))
            {
                var accounts = db.ReadAllItems().ToArray();
                // With no stored accounts, nothing is sent and storage is left unchanged.
                if (accounts.Any())
                {
                    var tokens = accounts.Select(x => x.Token).ToArray();
                    var responseObj = await client.CommandAsync<ActivationViewModel>(command, new { Tokens = tokens });

                    _logger.Debug($"Upgrade:HomeUrl:{responseObj.HomeUrl}");
                    // Logs only whether a Jwt came back, not its value.
                    _logger.Debug($"Upgrade:Jwt:{!String.IsNullOrEmpty(responseObj.Jwt)}");
                    
                    Configure(responseObj.Jwt, responseObj.HomeUrl);
                    db.DeleteAllItems();
                }
            }
        }

        /// <summary>
        /// Overwrites HomeUrl and Jwt with whatever the response held, and always reports success.
        /// </summary>
        private Boolean Configure(String jwt, String homeUrl)
        {
            _logger.Debug($"Activation:Configure:{homeUrl}");
            _storageService.Set(ApplicationProperties.HomeUrl, homeUrl);
            _storageService.Set(ApplicationProperties.Jwt, jwt);
            return true;
        }
    }
}
