using System;
using System.IO;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.Forms
{
    /// <summary>
    /// Shows today's log file. With the home's log upload command it can also send the logs
    /// through IDiagnostics.
    /// </summary>
    public class LogPage : ContentPage
    {
        private readonly SitemapCommand _sendLogsCommand;
        private readonly Label _logLabel = new Label { FontSize = 10 };

        public LogPage() : this(null)
        {
        }

        public LogPage(SitemapCommand sendLogsCommand)
        {
            _sendLogsCommand = sendLogsCommand;
            Title = "Logs";

            if (sendLogsCommand != null)
            {
                ToolbarItems.Add(new ToolbarItem("Send", null, () => SendLogs().FireAndForgetSafeAsync(new ErrorHandler())));
            }

            Content = new ScrollView { Content = _logLabel, Padding = 8 };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _logLabel.Text = ReadLog();
        }

        /// <summary>
        /// The logger keeps the file open while it writes, so it is read with sharing; no file yet
        /// reads as empty.
        /// </summary>
        private static string ReadLog()
        {
            var fileName = FileLogger.DateFileName();
            if (!File.Exists(fileName))
            {
                return "";
            }

            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private async Task SendLogs()
        {
            try
            {
                await DependencyService.Get<IDiagnostics>().SendDiagnosticsAsync(_sendLogsCommand, $"{AppInfo.VersionString}.{AppInfo.BuildString}", DeviceInfo.Model);
                await Device.InvokeOnMainThreadAsync(async () => await DisplayAlert("Logs", "The logs have been sent.", "OK"));
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }
    }
}
