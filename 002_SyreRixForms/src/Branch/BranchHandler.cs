/*
 * Receives deep-link session callbacks. When the link carries a "BearerToken" entry in its custom
 * metadata, the token is passed to the activation service, and "RefreshHome" is broadcast if
 * activation succeeds. The synchronous callback hands this async work off without awaiting it.
 */
using BranchXamarinSDK;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using System.Threading.Tasks;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.Branch
{
    public class BranchHandler : Application, IBranchBUOSessionInterface
    {
        private readonly IFileLogger _logger;
        private readonly IDatabaseAccess _databaseAccess;
        private readonly IStorageService _storageService;

        public BranchHandler(ILogManager logManager, IDatabaseAccess databaseAccess, IStorageService storageService)
        {
            _databaseAccess = databaseAccess;
            _storageService = storageService;
            _logger = logManager.GetLogger();
        }

        public void InitSessionComplete(BranchUniversalObject buo, BranchLinkProperties blp)
        {
            // The interface callback is synchronous, so the task is handed to
            // FireAndForgetSafeAsync with a new ErrorHandler rather than awaited.
            InitSessionCompleteAsync(buo, blp).FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task InitSessionCompleteAsync(BranchUniversalObject buo, BranchLinkProperties blp)
        {
            _logger.Debug($"BranchHandler:InitSessionCompleteAsync:Start");

            // If the key is absent, TryGetValue leaves bearerToken null, and the method logs and
            // returns before any activation is attempted.
            buo.metadata.GetCustomMetadata().TryGetValue("BearerToken", out var bearerToken);

            if (bearerToken == null)
            {
                _logger.Debug("BranchHandler:HomeUrlEmpty");
                return;
            }

            // The activation service is resolved at call time from DependencyService; the injected
            // fields are not used for this.
            var service = DependencyService.Get<IActivationService>();

            if (await service.SendActivationFromBranchLink(bearerToken).ConfigureAwait(false))
            {
                // Because of the ConfigureAwait(false) above, this message may be sent from a
                // thread other than the UI thread.
                MessagingCenter.Send(this, "RefreshHome");
            }
        }

        public void SessionRequestError(BranchError error)
        {
        }
    }
}
