using System.Linq;
using SharedKernel.GlobalModels;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.DatabaseServices;
using SyreRix.SharedKernel.Services;
using Xamarin.Auth;
using Xunit;

namespace SyreRix.Tests
{
    public class CoreAccountTests
    {
        readonly MemoryStorage _storage = new MemoryStorage();

        public CoreAccountTests()
        {
            Fakes.Register<ILogManager>(Fakes.Log);
            Fakes.Register<IStorageService>(_storage);
        }

        static Account Account(string username, string token)
        {
            var account = new Account { Username = username };
            account.Properties["token"] = token;
            return account;
        }

        static string[] Entries(LegacyAuthenticationService service) =>
            service.GetAccounts().Select(a => $"{a.Username}:{a.Properties["token"]}").ToArray();

        [Theory]
        [InlineData("driver", BearerTokenTypes.Driver)]
        [InlineData("0", BearerTokenTypes.Driver)]
        [InlineData("7", (BearerTokenTypes)7)]
        public void AssetType_MapsUnparsableAndZeroToDriver(string assetType, BearerTokenTypes expected)
        {
            Fakes.Register<IDatabaseAccess>(new TempDatabase());
            Assert.Equal(expected, new ActivationService().AssetType(assetType));
        }

        [Fact]
        public void Legacy_SaveReplacesByUsername_UnreadableJsonIsEmpty()
        {
            var service = new LegacyAuthenticationService();
            Assert.Empty(service.GetAccounts());

            service.Save(Account("bob", "1"));
            service.Save(Account("amy", "2"));
            service.Save(Account("bob", "3"));
            Assert.Equal(new[] { "amy:2", "bob:3" }, Entries(service));

            _storage.Set(ApplicationProperties.CircleMobileAuthentication, "{not json");
            Assert.Empty(service.GetAccounts());
        }

        [Fact]
        public void Legacy_MigratesOnce_KeepingExistingUsernames()
        {
            var service = new LegacyAuthenticationService();
            service.Save(Account("bob", "kept"));

            service.MigrateAllAccounts(new[] { Account("bob", "store"), Account("sue", "store") });
            service.MigrateAllAccounts(new[] { Account("tom", "later") });

            Assert.Equal(new[] { "bob:kept", "sue:store" }, Entries(service));
            Assert.Equal("1", _storage.Get(ApplicationProperties.XamarinAuthAccountStoreMigrated));
        }
    }
}
