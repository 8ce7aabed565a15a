/*
 * Drives the stop workflow end to end against the stub TMS. OpenStop edits the server state before
 * the app loads, makes one manifest the only active one so it opens directly, taps the stop row
 * and waits for the stop page; each test then runs one action from there. Helpers read and write
 * the stub's JSON under a lock, since the app's requests use the same state from other threads.
 * Ready polls until the expected page is shown with no spinner running. Results are checked both
 * on screen and in the JSON the app posted back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Plugin.Media;
using SkiaSharp;
using SyreRix.Forms;
using SyreRix.Forms.Events;
using SyreRix.Forms.Manifests;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;

namespace SyreRix.Tests
{
    /// <summary>Jobs 10–14: the stop page, Arrive, Load, Deliver with signature, Upload document.</summary>
    public class JobsStopTests
    {
        /// <summary>Starts with only this manifest active, so Active Work opens it, and taps the stop.</summary>
        internal static AppRun OpenStop(int manifestId, int stop, Action<AppRun> before = null)
        {
            // The lock guards the stub's state against the app's requests; every other manifest is
            // marked inactive so Active Work has only this one to open.
            var run = AppRun.Start(before: r =>
            {
                lock (r.Tms.State)
                    foreach (var m in r.Tms.State.Manifests)
                        m["Active"] = (int)m["ID"] == manifestId;
                // The caller's edits run after the activation, so the app loads the stop with
                // them.
                before?.Invoke(r);
            });
            // The row exists only once the manifest page has loaded its stops; until then StopRow
            // returns null and is polled.
            run.WaitFor(() => StopRow(run, stop) != null, what: "the manifest");
            run.TapView(StopRow(run, stop));
            Ready<ManifestStopPage>(run);
            return run;
        }

        /// <summary>The tappable row of the stop in the manifest page's stop list.</summary>
        static StackLayout StopRow(AppRun run, int stop) => run.Shown is ManifestPage
            ? run.Find<StackLayout>().FirstOrDefault(s => Model(s)?.ManifestStop == stop) : null;

        /// <summary>
        /// A row is identified by the StopViewModel passed as its tap command parameter; a row
        /// without one yields null and never matches.
        /// </summary>
        static StopViewModel Model(StackLayout row) =>
            row.GestureRecognizers.OfType<TapGestureRecognizer>().Select(t => t.CommandParameter).OfType<StopViewModel>().FirstOrDefault();

        /// <summary>Waits until the page of that type is on screen and done loading.</summary>
        internal static T Ready<T>(AppRun run) where T : Page
        {
            // A page counts as loaded when every ActivityIndicator on it is hidden or stopped; one
            // that is visible and running means data is still being fetched.
            run.WaitFor(() => run.Shown is T && run.Find<ActivityIndicator>().All(a => !a.IsVisible || !a.IsRunning), what: typeof(T).Name);
            return (T)run.OnMain(() => run.Shown);
        }

        /// <summary>
        /// Returns the stop node held in the stub's state, so writes through it change what the
        /// stub serves; First throws if the manifest ID or stop number is absent.
        /// </summary>
        internal static JsonObject Stop(AppRun run, int manifestId, int stop)
        {
            lock (run.Tms.State)
                return run.Tms.State.Manifests.First(m => (int)m["ID"] == manifestId)["Stops"].AsArray().OfType<JsonObject>().First(s => (int)s["ManifestStop"] == stop);
        }

        /// <summary>
        /// The first bill of lading of the first order of the first manifest; it takes no lock
        /// itself.
        /// </summary>
        static JsonObject Bol(AppRun run) => (JsonObject)run.Tms.State.Manifests[0]["Orders"][0]["BOLs"][0];

        static string Get(JsonNode node, string key)
        {
            // Reads under a lock on the node's JSON root and returns null when the key is missing
            // or null, which lets tests assert that nothing was posted.
            lock (node.Root) return node[key]?.ToString();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StopPage_ShowsTheStop_MapLinksConfirmThenOpen(bool mapLinks)
        {
            // Launcher.Opened is shared by all tests, so it is cleared before and after this one.
            Launcher.Opened.Clear();
            using var run = OpenStop(1001, 2, r =>
            {
                // The actuals are held in metric: 8164.656 kg is 18000 lbs at 0.45359237 kg per
                // lb, and 1.016 m and 1.27 m are 40 in and 50 in at 0.0254 m per in, which gives
                // the BOL row expected below.
                var bol = Bol(r);
                bol["IsPickedUp"] = true;
                bol["ActualPieces"] = 18;
                bol["ActualWeight"] = 8164.656;
                bol["ActualLength"] = 1.016;
                bol["ActualWidth"] = 1.016;
                bol["ActualHeight"] = 1.27;
                Stop(r, 1001, 2)["Address"]["AddressLine1"] = "2100 Industrial Blvd #4";
                // Without map links the home's link list is cut to two entries and the address is
                // marked OffGrid; the map, its fallback text and both icons must follow that.
                if (!mapLinks)
                {
                    r.Tms.State.Root["Home"]["Links"] = new JsonArray("Manifests", "GetPlanOffers");
                    Stop(r, 1001, 2)["Address"]["OffGrid"] = true;
                }
            });
            var page = (ManifestStopPage)run.OnMain(() => run.Shown);
            var texts = run.Texts();
            Assert.Equal("Pick Up - Brazos Foods DC", run.OnMain(() => page.Title));
            Assert.Contains("2100 Industrial Blvd #4, Dallas, TX 75207", texts);
            Assert.Contains("Dock 4", texts);
            // The window is shown in the stop's time zone, as the manifest shows its stops.
            Assert.Contains(texts, t => t.StartsWith("Earliest ") && t.EndsWith(" CST"));
            Assert.Contains(texts, t => t.StartsWith("Latest ") && t.EndsWith(" CST"));
            Assert.Contains("(214) 555-0123", texts);
            Assert.Contains("204", texts);
            Assert.Contains("(469) 555-0188", texts);
            Assert.Contains("Call receiver 30 minutes before arrival.", texts);
            Assert.DoesNotContain("Old gate code 1234.", texts);
            Assert.Equal(Color.FromHex("#FF0000"), run.OnMain(() => run.Find<BoxView>().Single().BackgroundColor));
            // The cells are read through ITemplatedItemsView, and each cell's texts are joined so
            // one string checks a whole row.
            var bols = run.OnMain(() => ((ITemplatedItemsView<Cell>)page.FindByName<ListView>("BillOfLadings")).TemplatedItems
                .Cast<ViewCell>().Select(c => string.Join(" | ", run.Texts(c.View))).ToList());
            Assert.Equal(new[] { "BOL-70001-1 | 18 Pallet | 18000 lbs | 40 x 40 x 50 in" }, bols);
            // Sorted, so the toolbar's order does not matter; before arrival only these two
            // actions are offered.
            Assert.Equal(new[] { "Arrive", "Upload Document" }, run.OnMain(() => page.ToolbarItems.Select(t => t.Text).OrderBy(t => t).ToArray()));

            var map = run.OnMain(() => page.FindByName<Map>("StopMap"));
            var pin = run.OnMain(() => map.Pins.Single());
            // The pin sits at the stop's coordinates, rounded to four places, and is labelled with
            // the page title.
            Assert.Equal((32.792, -96.8253, page.Title), (Math.Round(pin.Position.Latitude, 4), Math.Round(pin.Position.Longitude, 4), pin.Label));
            Assert.Equal(mapLinks, run.OnMain(() => map.IsVisible));
            Assert.Equal(!mapLinks, texts.Contains("No map for this address."));
            var mapIcon = run.OnMain(() => page.FindByName<View>("MapIcon"));
            var gasIcon = run.OnMain(() => page.FindByName<View>("GasIcon"));
            Assert.Equal(mapLinks, run.OnMain(() => mapIcon.IsVisible));
            Assert.Equal(mapLinks, run.OnMain(() => gasIcon.IsVisible));
            if (!mapLinks)
                return;

            // The answer is queued before the tap, so the confirm dialog the tap raises is
            // accepted and the launcher opens.
            run.Answer("OK");
            run.TapView(mapIcon);
            run.WaitFor(() => Launcher.Opened.Count == 1, what: "the maps app");
            Assert.Contains("Confirm: Your maps app is not routed for trucks. Check clearances and restrictions.", run.Dialogs);
            // The maps query is the stop's display address, unescaped here for comparison.
            Assert.Equal("?q=2100 Industrial Blvd #4, Dallas, TX 75207", Uri.UnescapeDataString(Launcher.Opened[0].Query));
            // On a device whose decimal separator is a comma.
            AppRun.InCulture("de-DE", () =>
            {
                run.Answer("OK");
                run.TapView(gasIcon);
                run.WaitFor(() => Launcher.Opened.Count == 2, what: "Trimble Maps");
            });
            Assert.Contains("Confirm: Trimble Maps opens in your browser. Do not use it while driving.", run.Dialogs);
            // The link is built on the stub's base URL, followed by #11/ and then latitude and
            // longitude.
            Assert.StartsWith(run.Tms.BaseUrl + "/maps/trimble#11/", Launcher.Opened[1].ToString());
            Assert.Matches(@"#11/32\.79\d*/-96\.82\d*$", Launcher.Opened[1].ToString());
            Launcher.Opened.Clear();
        }

        [Fact]
        public void Arrive_LatePostsReasonNoteAndPosition_StopShowsArrived()
        {
            // A latest time an hour in the past makes the arrival late, which adds the Reason Late
            // picker and sends a reason.
            using var run = OpenStop(1001, 2, r => Stop(r, 1001, 2)["Latest"] = DateTime.UtcNow.AddHours(-1).ToString("o"));
            run.TapToolbar("Arrive");
            Ready<ArriveEventPage>(run);
            Assert.Contains("2100 Industrial Blvd, Dallas, TX 75207", run.Texts());
            Assert.Contains("Reason Late", run.Texts());
            var picker = run.Find<Picker>().Single();
            Assert.Equal(new[] { "Traffic", "Weather", "Previous stop delayed" }, run.OnMain(() => picker.Items.ToArray()));
            run.OnMain(() =>
            {
                picker.SelectedIndex = 1;
                run.Find<Editor>().Single().Text = "Dock 4 was blocked.";
            });
            run.TapToolbar("Confirm Arrival");

            // After confirming, the app returns to the manifest page, where arrival shows as an
            // orange status on the stop's row.
            run.WaitFor(() => StopRow(run, 2) is StackLayout row && Model(row).StatusColor == Color.Orange, what: "the stop arrived");
            var posted = Stop(run, 1001, 2)["ArriveEvent"];
            // The position posted with the arrival comes from the Geolocation fix the test run
            // provides.
            Assert.Equal(("2602", "Dock 4 was blocked.", "32.7767", "-96.797"),
                (Get(posted, "ReasonLate"), Get(posted, "Note"), Get(posted["VehicleLatLng"], "Lat"), Get(posted["VehicleLatLng"], "Lng")));
            // Reopening the stop must offer Load, the next action after arrival.
            run.TapView(StopRow(run, 2));
            Ready<ManifestStopPage>(run);
            run.WaitFor(() => run.Shown.ToolbarItems.Any(t => t.Text == "Load"), what: "the Load action");
        }

        [Fact]
        public void Load_RefusesNonNumeric_PostsActualsInStoredUnits()
        {
            // Starting the stop as Arrived puts Load on the toolbar without going through Arrive.
            using var run = OpenStop(1001, 2, r => Stop(r, 1001, 2)["StopStatus"] = "Arrived");
            run.TapToolbar("Load");
            Ready<LoadedEventPage>(run);
            var texts = run.Texts();
            Assert.Contains("Ordered: 20 Pallet, 20000 lbs, 48 x 40 x 60 in", texts);
            Assert.Contains("Weight (lbs)", texts);
            Assert.Contains("L x W x H (in)", texts);
            var entries = run.Find<Entry>();
            // The entries start from the ordered values in display units, in the order pieces,
            // weight, length, width, height.
            Assert.Equal(new[] { "20", "20000", "48", "40", "60" }, run.OnMain(() => entries.Select(e => e.Text).ToArray()));

            // A weight of 18 t fails the numeric rule, so confirming shows the error and no
            // LoadEvent reaches the stub.
            run.OnMain(() => { entries[0].Text = "18"; entries[1].Text = "18 t"; });
            run.TapToolbar("Confirm Loaded");
            run.WaitFor(() => run.Texts().Contains("Field must have a numeric value"), what: "the error");
            Assert.Null(Get(Stop(run, 1001, 2), "LoadEvent"));

            // With every field numeric the load is posted and the stop moves to Departed.
            run.OnMain(() => { entries[1].Text = "18000"; entries[4].Text = "50"; });
            run.TapToolbar("Confirm Loaded");
            run.WaitFor(() => Get(Stop(run, 1001, 2), "StopStatus") == "Departed", what: "the load");
            var bol = Bol(run);
            // The actuals come back converted: 18000 lbs is 8164.66 kg after rounding and 50 in is
            // 1.27 m, with pieces unchanged.
            Assert.Equal(("true", "18", 8164.66, 1.27), (Get(bol, "IsPickedUp"), Get(bol, "ActualPieces"),
                Math.Round(double.Parse(Get(bol, "ActualWeight")), 2), Math.Round(double.Parse(Get(bol, "ActualHeight")), 4)));
        }

        [Fact]
        public void Deliver_RequiresProof_PostsSignatureAndReturnsToRoot_NotWithoutAFix()
        {
            // Geolocation.Position is static, so the fix is kept and restored in finally even when
            // an assertion fails.
            var fix = Geolocation.Position;
            try
            {
                using var run = OpenStop(1001, 3, r =>
                {
                    // Stop 2 is done and stop 3 has arrived, so stop 3's page offers Delivered.
                    Stop(r, 1001, 2)["StopStatus"] = "Departed";
                    Stop(r, 1001, 3)["StopStatus"] = "Arrived";
                });
                run.TapToolbar("Delivered");
                var page = Ready<DeliveredEventPage>(run);
                // Confirming with no proof of delivery fails the required rule first.
                run.TapToolbar("Confirm Delivered");
                run.WaitFor(() => run.Texts().Contains("Field is required"), what: "the required error");

                run.TapView(run.OnMain(() => page.FindByName<View>("SignatureIcon")));
                Ready<EventSignaturePage>(run);
                Assert.Contains("Hill Country Grocers", run.Texts());
                run.OnMain(() =>
                {
                    run.Find<Entry>().Single().Text = "Ken Wu";
                    // The stroke is set directly on the pad rather than drawn.
                    run.Find<SignaturePad.Forms.SignaturePadView>().Single().Strokes = new[] { new[] { new Point(10, 10), new Point(60, 40) } };
                });
                run.TapToolbar("Done");
                // Done returns to the same delivered page, which shows the signature preview and
                // copies the signer's name into ProofOfDelivery.
                run.WaitFor(() => run.Shown == page && page.FindByName<Image>("SignaturePreview").IsVisible, what: "the signature");
                Assert.Equal("Ken Wu", run.OnMain(() => page.FindByName<Entry>("ProofOfDelivery").Text));
                run.OnMain(() =>
                {
                    page.FindByName<DatePicker>("DeliveredDate").Date = new DateTime(2026, 3, 2);
                    page.FindByName<TimePicker>("DeliveredTime").Time = new TimeSpan(15, 30, 0);
                    page.FindByName<Editor>("Note").Text = "Left at dock 2.";
                });

                // Without a fix the confirm stops with a position error and the stop stays
                // Arrived, so nothing was posted.
                Geolocation.Position = null;
                run.TapToolbar("Confirm Delivered");
                run.WaitForDialog("Position Error: Circle Mobile could not get your position.");
                Assert.Equal("Arrived", Get(Stop(run, 1001, 3), "StopStatus"));

                Geolocation.Position = fix;
                run.TapToolbar("Confirm Delivered");
                // A successful delivery pops back to the manifest page, leaving two pages on the
                // navigation stack.
                run.WaitFor(() => run.Shown is ManifestPage, what: "the root");
                var stop = Stop(run, 1001, 3);
                Assert.Equal(("Departed", "Ken Wu", true), (Get(stop, "StopStatus"), Get(stop, "ProofOfDelivery"), Get(stop, "Signature")?.Length > 0));
                // DateTime of the parsed offset is the clock time as written, so the picked date
                // and time must arrive unchanged.
                Assert.Equal(new DateTime(2026, 3, 2, 15, 30, 0), DateTimeOffset.Parse(Get(stop, "Delivered")).DateTime);
                // The delivery note reaches the order's notes with a Delivery prefix.
                Assert.Contains("Delivery: Left at dock 2.", run.Tms.State.Manifests[0]["Orders"][0]["Notes"].ToJsonString());
                Assert.Equal("32.7767", Get(run.Tms.State.Positions.Last(), "Lat"));
                Assert.Equal(2, run.OnMain(() => run.Shown.Navigation.NavigationStack.Count));
            }
            finally
            {
                Geolocation.Position = fix;
            }
        }

        [Fact]
        public void UploadDocument_NeedsTypeAndPhoto_ThenListedInDocuments()
        {
            // A small JPEG is written to a temp folder so the photo picker has a real file, whose
            // bytes are compared with the upload at the end.
            var photo = Path.Combine(Path.GetTempPath(), "syrerix-tests", "dock-photo.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(photo));
            using (var bitmap = new SKBitmap(8, 8))
            using (var image = SKImage.FromBitmap(bitmap))
                File.WriteAllBytes(photo, image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray());
            try
            {
                using var run = OpenStop(1001, 2);
                run.TapToolbar("Upload Document");
                var page = Ready<UploadManifestDocumentPage>(run);
                // Send checks the document type first and the image second, each with its own
                // message.
                run.TapToolbar("Send");
                run.WaitFor(() => run.Texts().Contains("Please select a document type."), what: "the type error");
                var type = run.Find<Picker>().Single();
                run.OnMain(() => type.SelectedIndex = 2);
                run.TapToolbar("Send");
                run.WaitFor(() => run.Texts().Contains("Please choose an image."), what: "the file error");
                // NextPhotoPath makes Take Photo return this file; it is static, so finally clears
                // it.
                CrossMedia.NextPhotoPath = photo;
                run.Tap("Take Photo");
                run.OnMain(() => page.FindByName<Editor>("DocumentComment").Text = "Lumper paid in cash");
                run.WaitFor(() => page.FindByName<Image>("ImagePreview").Source != null, what: "the photo");

                // The server fails the first send (500): the error is shown and the page sends again.
                JsonNode stored;
                lock (run.Tms.State)
                {
                    // The documents are kept so they can be put back before the retry.
                    stored = run.Tms.State.Manifests[0]["Documents"];
                    run.Tms.State.Manifests[0]["Documents"] = "down";
                }
                // The alert count before the send lets the wait notice the new error alert.
                var shown = run.OnMain(() => Android.App.AlertDialog.Shown.Count);
                run.TapToolbar("Send");
                run.WaitFor(() => Android.App.AlertDialog.Shown.Count > shown, what: "the error");
                lock (run.Tms.State)
                    run.Tms.State.Manifests[0]["Documents"] = stored;
                run.TapToolbar("Send");

                // The Documents link is usable only once its command is set, so the wait checks
                // both.
                run.WaitFor(() => run.Shown is ManifestPage && run.Find<SyreRix.Forms.UIHelpers.LinkLabelCommand>().Any(l => l.Text == "Documents" && l.Command != null), what: "the manifest");
                run.OnMain(() =>
                {
                    // The link's tap is raised from the gesture recognizer on the first span of
                    // its label.
                    var label = run.Find<SyreRix.Forms.UIHelpers.LinkLabelCommand>().First(l => l.Text == "Documents").FindByName<Label>("LabelContainer");
                    ((TapGestureRecognizer)label.FormattedText.Spans[0].GestureRecognizers[0]).SendTapped(label);
                });
                var documents = Ready<ManifestPaperwork>(run);
                // Two rows are expected: the new upload and one document the manifest already had.
                run.WaitFor(() => ((ITemplatedItemsView<Cell>)documents.FindByName<ListView>("PaperworkListView")).TemplatedItems.Count == 2, what: "the documents");
                var rows = run.OnMain(() => ((ITemplatedItemsView<Cell>)documents.FindByName<ListView>("PaperworkListView")).TemplatedItems
                    .Cast<ViewCell>().Select(c => string.Join(" | ", run.Texts(c.View))).ToList());
                Assert.Contains(rows, r => r.StartsWith("Lumper Receipt | dock-photo.jpg"));
                var uploaded = run.Tms.State.Manifests[0]["Documents"].AsArray().Last();
                Assert.Equal(("Lumper paid in cash", "2451"), (Get(uploaded, "Comment"), Get(uploaded, "ImageSource")));
                // The posted content is the file's bytes in Base64, unchanged.
                Assert.Equal(File.ReadAllBytes(photo), Convert.FromBase64String(Get(uploaded, "Content")));
            }
            finally
            {
                CrossMedia.NextPhotoPath = null;
            }
        }
    }
}
