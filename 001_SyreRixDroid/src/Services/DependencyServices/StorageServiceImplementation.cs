/*
 * Persists app settings in one private Android SharedPreferences file, keyed by the name of an
 * ApplicationProperties member. Plain strings are stored as they are, while typed values go
 * through Newtonsoft JSON in both directions, so both kinds share one key space. Every write is
 * committed synchronously.
 */
using System;
using Android.Content;
using System.Collections.Generic;
using System.Text;
using SyreRix.SharedKernel.Contracts;
using Newtonsoft.Json;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.StorageServiceImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class StorageServiceImplementation : IStorageService
    {
        /// <summary>
        /// This name selects the preferences file, so changing it leaves previously saved values
        /// unread.
        /// </summary>
        string groupName = "CALVOTRA-Main";
        ISharedPreferences _storage;

        public StorageServiceImplementation()
        {
            _storage = Android.App.Application.Context.GetSharedPreferences(groupName, FileCreationMode.Private);
        }

        public string Get(global::SharedKernel.GlobalModels.ApplicationProperties key, string defaultValue = null)
        {
            // The key is the enum member's name, so renaming a member changes its key and hides
            // the old value.
            return _storage.GetString(key.ToString(), defaultValue);
        }

        public void Set(global::SharedKernel.GlobalModels.ApplicationProperties key, string value)
        {
            ISharedPreferencesEditor editor = _storage.Edit();
            editor.PutString(key.ToString(), value);
            // Commit writes to disk synchronously and blocks the caller until it finishes.
            editor.Commit();
        }

        public T Get<T>(global::SharedKernel.GlobalModels.ApplicationProperties key, T defaultValue = default(T))
        {
            // The default is serialized and used as the fallback text, so a missing key
            // round-trips through JSON: a default of 5 becomes "5" and is parsed back to 5.
            // Malformed stored JSON yields default(T), not defaultValue.
            return DeserializeObject<T>(_storage.GetString(key.ToString(), SerializeObject<T>(defaultValue)));
        }

        public void Set<T>(global::SharedKernel.GlobalModels.ApplicationProperties key, T value)
        {
            ISharedPreferencesEditor editor = _storage.Edit();
            editor.PutString(key.ToString(), SerializeObject<T>(value));
            editor.Commit();
        }

        public void Delete(global::SharedKernel.GlobalModels.ApplicationProperties key)
        {
            ISharedPreferencesEditor editor = _storage.Edit();
            editor.Remove(key.ToString());
            editor.Commit();
        }

        public bool Has(global::SharedKernel.GlobalModels.ApplicationProperties key)
        {
            // A key counts as present only if a string is stored under it.
            return _storage.GetString(key.ToString(), null) != null;
        }

        internal static string SerializeObject<T>(T o)
        {
            return JsonConvert.SerializeObject(o);
        }

        internal static T DeserializeObject<T>(string str)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception e)
            {
                // On failure the error is written to the console and default(T) is returned, so
                // callers cannot tell a parse failure from a stored default.
                Console.WriteLine("SimpleStorage: " + e?.Message);
                return default(T);
            }
        }
    }
}
