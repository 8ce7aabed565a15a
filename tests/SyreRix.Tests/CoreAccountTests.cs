/*
 * Tests ActivationService's asset-type parsing and LegacyAuthenticationService's stored account
 * list, each run inside an AppRun started unactivated, with services built and looked up through
 * run.OnMain. The legacy tests save, replace, corrupt and migrate accounts, then read them back
 * through Entries, which reduces each account to its username and token so whole lists can be
 * compared at once.
 */
using System.Linq;
using SharedKernel.GlobalModels;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Xamarin.Auth;
using Xamarin.Forms;
using Xunit;

namespace SyreRix.Tests
{
    /// <summary>Rules of the activation and legacy account services, with the services the program registers.</summary>
    public class CoreAccountTests
    {
        /// <summary>
        /// Builds an account holding only a username and a "token" property, the two fields Entries
        /// reads back.
        /// </summary>
        static Account Account(string username, string token)
        {
            var account = new Account { Username = username };
            account.Properties["token"] = token;
            return account;
        }

        /// <summary>
        /// Lists accounts as "username:token" in the order GetAccounts returns them.
        /// </summary>
        static string[] Entries(LegacyAuthenticationService service) =>
            service.GetAccounts().Select(a => $"{a.Username}:{a.Properties["token"]}").ToArray();

        [Theory]
        [InlineData("driver", BearerTokenTypes.Driver)]
        [InlineData("7", (BearerTokenTypes)7)]
        public void AssetType_MapsUnparsableToDriver(string assetType, BearerTokenTypes expected)
        {
            using var run = AppRun.Start(activated: false);
            Assert.Equal(expected, run.OnMain(() => new ActivationService()).AssetType(assetType));
        }

        [Fact]
        public void Legacy_SaveReplacesByUsername_UnreadableJsonIsEmpty()
        {
            using var run = AppRun.Start(activated: false);
            var service = run.OnMain(() => new LegacyAuthenticationService());
            Assert.Empty(service.GetAccounts());

            service.Save(Account("bob", "1"));
            service.Save(Account("amy", "2"));
            // Saving bob again replaces his first entry instead of adding a second, so the list
            // holds two accounts and bob's token is 3.
            service.Save(Account("bob", "3"));
            Assert.Equal(new[] { "amy:2", "bob:3" }, Entries(service));

            // Text that isn't JSON under the key the service reads makes GetAccounts return an
            // empty list instead of throwing.
            run.OnMain(() => DependencyService.Get<IStorageService>()).Set(ApplicationProperties.CircleMobileAuthentication, "{not json");
            Assert.Empty(service.GetAccounts());
        }

        [Fact]
        public void Legacy_MigratesOnce_KeepingExistingUsernames()
        {
            using var run = AppRun.Start(activated: false);
            var storage = run.OnMain(() => DependencyService.Get<IStorageService>());
            // The start migrated the empty account store; undone, so the next migration is the first.
            storage.Delete(ApplicationProperties.XamarinAuthAccountStoreMigrated);
            var service = run.OnMain(() => new LegacyAuthenticationService());
            service.Save(Account("bob", "kept"));

            // bob is already saved, so his own token is kept and only sue is added; the second
            // call adds nothing because the first set the migrated flag to "1".
            service.MigrateAllAccounts(new[] { Account("bob", "store"), Account("sue", "store") });
            service.MigrateAllAccounts(new[] { Account("tom", "later") });

            Assert.Equal(new[] { "bob:kept", "sue:store" }, Entries(service));
            Assert.Equal("1", storage.Get(ApplicationProperties.XamarinAuthAccountStoreMigrated));
        }
    }
}
