/*
 * Uploads the current log file and the JSON-serialized arguments as one multipart request for a
 * sitemap command. Serilog is flushed and closed first so the file is complete and not held by the
 * logger. A new file logger is created afterwards, whether or not the upload throws.
 */
using SyreRix.SharedKernel.Contracts;
using SyreRix.Core.Orders.Shared;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using SyreRix.SharedKernel.Services;
using Newtonsoft.Json;
using Serilog;
using System.IO;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.DiagnosticsImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class DiagnosticsImplementation : IDiagnostics
    {
        public async Task SendDiagnosticsAsync(SitemapCommand command, params object[] args)
        {
            Log.CloseAndFlush();
            // FileShare.Read lets other readers open the file while it streams, and OpenOrCreate
            // yields an empty upload when no log file exists yet.
            using (FileStream fs = File.Open(FileLogger.DateFileName(), FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                var content = new MultipartFormDataContent();

                var logFileContent = new StreamContent(fs);
                content.Add(logFileContent, "logs", "Log.txt");

                var jsonArgs = new StringContent(JsonConvert.SerializeObject(args));
                content.Add(jsonArgs, "args");

                var httpClient =  DependencyService.Get<BradeTixHttpClientFactory>().Any();

                try
                {
                    await httpClient.CommandHttpContent(command, content);
                }
                finally
                {
                    FileLogger.CreateLogger();
                }
            }
        }
    }
}
