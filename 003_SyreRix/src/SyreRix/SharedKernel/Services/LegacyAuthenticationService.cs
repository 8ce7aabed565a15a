/*
 * Keeps a list of Xamarin.Auth Account objects as one JSON string in IStorageService, which is
 * read in full and rewritten on each save. Save replaces any entry that has the same username.
 * MigrateAllAccounts copies accounts from an account store into this list once, and
 * SaveCredentials stores a token and account ID under one fixed username.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyreRix.SharedKernel.Contracts;
using Newtonsoft.Json;
using SharedKernel.GlobalModels;
using Xamarin.Auth;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Services
{
    public class LegacyAuthenticationService : ILegacyAuthenticationService
    {
        readonly IStorageService _storageService;

        public LegacyAuthenticationService()
        {
            _storageService = Xamarin.Forms.DependencyService.Get<IStorageService>();
        }

        public void MigrateAllAccounts(IEnumerable<Account> accountStoreAccounts)
        {
            // Only migrate the accounts once.
            if (_storageService.Get(ApplicationProperties.XamarinAuthAccountStoreMigrated) == "1")
            {
                return;
            }
            // The flag is set before copying, so if copying fails partway through, a later call
            // does not retry the migration.
            _storageService.Set(ApplicationProperties.XamarinAuthAccountStoreMigrated, "1");

            var all = GetAccounts();
            foreach (var account in accountStoreAccounts)
            {
                // An account already stored under the same username is kept, and the incoming copy
                // is skipped.
                if (!all.Any(a =>
                    a.Username == account.Username))
                {
                    Save(account);
                }
            }
        }

        public List<Account> GetAccounts()
        {
            var all = _storageService.Get(ApplicationProperties.CircleMobileAuthentication);
            try
            {
                // Any deserialization failure falls back to an empty list.
                return JsonConvert.DeserializeObject<List<Account>>(all);
            }
            catch
            {
                return new List<Account>();
            }
        }

        public void Save(Account account)
        {
            var current = GetAccounts();
            current.RemoveAll(a => a.Username == account.Username);
            current.Add(account);
            var json = JsonConvert.SerializeObject(current);
            _storageService.Set(ApplicationProperties.CircleMobileAuthentication, json);
        }

        public void SaveCredentials(string token, Guid accountId)
        {
            // A blank token stores nothing; otherwise Save replaces the earlier LocalUser entry.
            if (!string.IsNullOrWhiteSpace(token))
            {
                // LocalUser is a fake username that is used for this account.
                var account = new Account()
                {
                    Username = "LocalUser"
                };
                account.Properties.Add("token", token);
                account.Properties.Add("accountId", accountId.ToString());
                Save(account);
            }
        }

        public Guid GetAnyAccountID()
        {
            // Throws when no accounts are stored or when the first account has no accountId
            // property; HasAnyAccounts can be checked beforehand.
            return Guid.Parse((GetAccounts().First().Properties["accountId"]));
        }

        public string GetAnyToken()
        {
            // Returns null when no accounts are stored, but still throws if the first account has
            // no token property.
            return GetAccounts().FirstOrDefault()?.Properties["token"];
        }

        public bool HasAnyAccounts()
        {
            var accounts = GetAccounts();
            return accounts.Any();
        }
    }
}
