/*
 * Checks the Android implementations of the core's services as DependencyService resolves them
 * after an app start: preference storage, alert dialogs, image resizing, the hyperlink label
 * renderer, Java list conversion, the file logger and the diagnostics upload. Services are
 * resolved on the main thread through run.OnMain, and some are then called from the test thread.
 * The logging tests read the day's log file while the running logger still writes it, and poll
 * until the line appears rather than reading once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Runtime;
using Android.Text.Util;
using SharedKernel.GlobalModels;
using SkiaSharp;
using SyreRix.Core.Orders.Shared;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.Droid.Services.Extensions;
using SyreRix.Forms.UIHelpers;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace SyreRix.Tests
{
    /// <summary>Job 22: the Android implementations of the core's services, each as the program registers it.</summary>
    public class JobsAndroidServicesTests
    {
        static string ReadLog()
        {
            // FileShare.ReadWrite lets this open the file while the logger holds it open for
            // writing; with a narrower share mode the open would fail with IOException.
            using var reader = new StreamReader(new FileStream(FileLogger.DateFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Rereads the whole file on every poll; the what text names the missing line if the wait
        /// runs out.
        /// </summary>
        static void WaitForLog(AppRun run, string text) => run.WaitFor(() => ReadLog().Contains(text), what: "\"" + text + "\" in the day's log");

        [Fact]
        public void Storage_RoundTripsStringsAndJson_AndDelete()
        {
            using var run = AppRun.Start();
            var storage = run.OnMain(() => DependencyService.Get<IStorageService>());
            var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            storage.Set(ApplicationProperties.FirebaseToken, "token-1");
            storage.Set(ApplicationProperties.TrackingLastUpdated, when);

            // A new instance reads the values back from the preferences file.
            var again = new StorageServiceImplementation();
            Assert.Equal("token-1", again.Get(ApplicationProperties.FirebaseToken));
            Assert.Equal(when, again.Get<DateTime>(ApplicationProperties.TrackingLastUpdated));
            // A delete made through the second instance is seen by the first, because both read
            // the same preferences file.
            again.Delete(ApplicationProperties.FirebaseToken);
            Assert.Null(storage.Get(ApplicationProperties.FirebaseToken));
        }

        [Fact]
        public void StorageDefaults_MissingGivesTheGivenDefault_MalformedGivesTheTypesDefault()
        {
            using var run = AppRun.Start(activated: false);
            var storage = run.OnMain(() => DependencyService.Get<IStorageService>());
            // A missing key gives null for a string.
            Assert.Null(storage.Get(ApplicationProperties.FirebaseToken));
            Assert.Equal("fallback", storage.Get(ApplicationProperties.FirebaseToken, "fallback"));
            Assert.Equal(5, storage.Get(ApplicationProperties.TrackingInterval, 5));
            // A typed read without a default gives the type's default, so 0 for int, while the
            // two-argument form above gives the default passed in.
            Assert.Equal(0, storage.Get<int>(ApplicationProperties.TrackingInterval));
            Assert.Equal(DateTime.MaxValue, storage.Get(ApplicationProperties.TrackingLastUpdated, DateTime.MaxValue));

            // A raw string (as the tracking interval push stores it) is read as JSON.
            storage.Set(ApplicationProperties.TrackingInterval, "10");
            Assert.Equal(10, storage.Get(ApplicationProperties.TrackingInterval, 5));
            // "yesterday" does not parse as JSON, so the read gives default(DateTime) and not the
            // passed MaxValue; the passed default only covers a missing key.
            storage.Set(ApplicationProperties.TrackingLastUpdated, "yesterday");
            Assert.Equal(default(DateTime), storage.Get(ApplicationProperties.TrackingLastUpdated, DateTime.MaxValue));
        }

        [Fact]
        public void DialogService_ShowsTheAlert_YesRunsTheCallback_NoDoesNot()
        {
            using var run = AppRun.Start();
            var dialogs = run.OnMain(() => DependencyService.Get<IDialogService>());
            var yes = 0;
            // All three dialogs are opened in one main-thread call, and AlertDialog.Shown.Last()
            // is read right after each call to catch the dialog that call opened.
            var (alert, yesNo, no) = run.OnMain(() =>
            {
                dialogs.Show("Stop saved.");
                var shown = AlertDialog.Shown.Last();
                dialogs.YesNo("Delete", "Delete the note?", () => { yes++; return Task.CompletedTask; });
                var asked = AlertDialog.Shown.Last();
                dialogs.YesNo("Delete", "Delete the photo?", () => { yes++; return Task.CompletedTask; });
                return (shown, asked, AlertDialog.Shown.Last());
            });
            Assert.Equal(("Alert", "Stop saved.", true), (alert.Title, alert.Message, alert.IsShowing));
            // OK closes the plain alert at once.
            run.OnMain(() => alert.PerformClick("OK"));
            Assert.False(alert.IsShowing);

            // "Yes" on the first question runs its callback, so yes becomes 1. "No" on the second
            // closes it without a call, so the count stays 1.
            run.OnMain(() => yesNo.PerformClick("Yes"));
            run.WaitFor(() => !yesNo.IsShowing);
            run.OnMain(() => no.PerformClick("No"));
            Assert.Equal("Delete the note?", yesNo.Message);
            Assert.Equal(1, yes);
            Assert.False(no.IsShowing);
        }

        [Fact]
        public void ImageResizer_ScalesToTheAskedSizeOrPercentage()
        {
            using var run = AppRun.Start();
            var resizer = run.OnMain(() => DependencyService.Get<IImageResizer>());
            byte[] png;
            using (var bitmap = new SKBitmap(200, 100))
            {
                bitmap.Erase(SKColors.Orange);
                png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }
            // A 200×100 image is asked for 50.9×40, which gives 50×40, so the fractional width is
            // cut rather than rounded. Scale 0.25 gives 200×0.25 = 50 by 100×0.25 = 25.
            foreach (var (data, width, height) in new[] { (resizer.ResizeImage(png, 50.9f, 40f), 50, 40), (resizer.ResizeImage(png, 0.25f), 50, 25) })
            {
                // Only the decoded header is needed to read the output size.
                using var codec = SKCodec.Create(new MemoryStream(data));
                Assert.Equal((width, height), (codec.Info.Width, codec.Info.Height));
            }
        }

        [Fact]
        public void HyperLinkLabelRenderer_BuildsAnAutoLinkingTextView()
        {
            using var run = AppRun.Start();
            run.OnMain(() =>
            {
                // The renderer comes from the Forms registrar, so this also checks that
                // HyperLinkLabelRenderer is registered for HyperLinkLabel.
                var renderer = Registrar.Registered.GetHandler<LabelRenderer>(typeof(HyperLinkLabel), run.Context);
                var label = new HyperLinkLabel { Text = "Call 555-0100", FontSize = 18 };
                renderer.SetElement(label);
                Assert.IsType<HyperLinkLabelRenderer>(renderer);
                // The text view links all match kinds, and its TextSize is the label's FontSize of
                // 18.
                Assert.Equal(("Call 555-0100", MatchOptions.All, 18f), (renderer.Control.Text, renderer.Control.AutoLinkMask, renderer.Control.TextSize));
                var first = renderer.Control;
                label.Text = "See https://example.com";
                // A change of Text makes the renderer build a new TextView rather than update the
                // first one.
                Assert.NotSame(first, renderer.Control);
                Assert.Equal(("See https://example.com", MatchOptions.All), (renderer.Control.Text, renderer.Control.AutoLinkMask));
            });
        }

        [Fact]
        public void JavaList_ConvertsToADotNetList()
        {
            // An element that is not a string becomes null in the converted list, so 3 turns into
            // null between "a" and "b".
            Assert.Equal(new[] { "a", null, "b" }, new JavaList(new object[] { "a", 3, "b" }).ToList<string>());
            // A Java object that is not a list converts to an empty list.
            Assert.Empty(new Java.Lang.Object().ToList<string>());
        }

        [Theory]
        [InlineData("/work/main/003_SyreRix/src/Tracking.cs", "Tracking.cs")]
        [InlineData(@"C:\src\SyreRix\PositionService.cs", "PositionService.cs")]
        [InlineData("App.xaml.cs", "App.xaml.cs")]
        public void LoggingServiceManager_KeepsTheFileNameAfterTheLastSeparator(string callerFilePath, string tag)
        {
            using var run = AppRun.Start(activated: false);
            // A fresh Guid makes the line unique, so an entry left in the same day's log by an
            // earlier run cannot match.
            var line = "cut " + Guid.NewGuid().ToString("N");
            run.OnMain(() => DependencyService.Get<ILogManager>().GetLogger(callerFilePath).Debug(line));
            WaitForLog(run, line);
            // The tag is the part of the caller path after the last '/' or '\', or the whole path
            // when it has neither. The line reads "[DBG] tag: message".
            Assert.Contains("[DBG] " + tag + ": " + line, ReadLog());
        }

        [Fact]
        public async Task Diagnostics_UploadRefused_ThrowsTheClientsError_LoggingGoesOn()
        {
            using var run = AppRun.Start();
            // The server fails on the upload (500).
            lock (run.Tms.State)
                run.Tms.State.Root["LogUploads"] = "down";
            // The upload command is built directly from its name, the server URL and the POST
            // method.
            var upload = new SitemapCommand("UploadDeviceLogs", run.Tms.BaseUrl + "/device/logs", "POST");
            var (diagnostics, logger) = run.OnMain(() => (DependencyService.Get<IDiagnostics>(), DependencyService.Get<ILogManager>().GetLogger()));
            // A refused upload surfaces as HttpAppException carrying the client's user-facing
            // message.
            var refused = await Assert.ThrowsAsync<HttpAppException>(() => diagnostics.SendDiagnosticsAsync(upload, "1.0.1"));
            Assert.Equal("There was an error with the the TMS.  Please try again.", refused.Message);
            logger.Debug("logged after the refused upload");
            // The logger still writes after the failed upload.
            WaitForLog(run, "logged after the refused upload");
        }
    }
}
