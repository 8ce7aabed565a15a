using System;
using System.IO;
using Serilog;

namespace SyreRix.SharedKernel.Contracts
{
    /// <summary>
    /// The day's log file in the personal folder, written through Serilog's global logger.
    /// </summary>
    public static class FileLogger
    {
        public static string DateFileName()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), $"Log-{DateTime.Now:yyyyMMdd}.txt");
        }

        /// <summary>
        /// Shared, so the file can be read while the logger holds it open.
        /// </summary>
        public static void CreateLogger()
        {
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(DateFileName(), shared: true)
                .CreateLogger();
        }
    }
}
