/*
 * Gives shared code the Android file path of the local database through the Xamarin.Forms
 * dependency service.
 */
using SyreRix.SharedKernel.DatabaseServices;
using System;
using System.IO;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DatabaseServices.DatabaseAccess))]
namespace SyreRix.Droid.Services.DatabaseServices
{
    public class DatabaseAccess : IDatabaseAccess
    {
        public string DatabasePath()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "CircleMobileDatabase");
            if (!File.Exists(path))
            {
               // Dispose closes the handle of the new empty file right away.
               File.Create(path).Dispose();
            }

            return path;
        }
    }
}
