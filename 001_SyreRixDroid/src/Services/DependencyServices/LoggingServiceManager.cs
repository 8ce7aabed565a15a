/*
 * Creates a logger named after the calling source file, whose path the compiler fills in through
 * CallerFilePath.
 */
using SyreRix.SharedKernel.Contracts;
using System;
using System.Runtime.CompilerServices;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.LoggingServiceManager))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class LoggingServiceManager : ILogManager
    {
        public IFileLogger GetLogger([CallerFilePath] string callerFilePath = "")
        {
            var fileName = callerFilePath;
            // Keeps only the text after the last forward slash, or after the last backslash when
            // there is no forward slash; a path ending in Views/Main.cs gives Main.cs.
            if (fileName.Contains("/"))
            {
                fileName = fileName.Substring(fileName.LastIndexOf("/", StringComparison.CurrentCultureIgnoreCase) + 1);
            }
            else if (fileName.Contains("\\"))
            {
                fileName = fileName.Substring(fileName.LastIndexOf("\\", StringComparison.CurrentCultureIgnoreCase) + 1);
            }

            return new LoggingService(fileName);
        }
    }
}
