// Stand-in for Xamarin.Auth: accounts are kept per service as JSON in a file of the personal
// folder (which the Android stand-in points at the app's data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Xamarin.Auth
{
    public class Account
    {
        public string Username { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class AccountStore
    {
        /// <summary>Android's context is taken as object; the store needs only the personal folder.</summary>
        public static AccountStore Create(object context)
        {
            return new AccountStore();
        }

        static string FileFor(string serviceId)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), $"Xamarin.Auth.{serviceId}.json");
        }

        public IEnumerable<Account> FindAccountsForService(string serviceId)
        {
            var file = FileFor(serviceId);
            return File.Exists(file) ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file)) : new List<Account>();
        }

        /// <summary>Replaces the service's account with the same username.</summary>
        public void Save(Account account, string serviceId)
        {
            var accounts = FindAccountsForService(serviceId).Where(a => a.Username != account.Username).ToList();
            accounts.Add(account);
            Write(serviceId, accounts);
        }

        public void Delete(Account account, string serviceId)
        {
            Write(serviceId, FindAccountsForService(serviceId).Where(a => a.Username != account.Username).ToList());
        }

        static void Write(string serviceId, List<Account> accounts)
        {
            var file = FileFor(serviceId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(accounts));
        }
    }
}
