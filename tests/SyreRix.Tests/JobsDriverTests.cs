/*
 * Tests the driver's profile tab against the TMS server the run starts: the profile fields, the
 * service status text and colour, the service history list and its detail page, confirming in
 * service, requesting out of service, and the driver list that appears when the server has two
 * drivers. Helpers find views by their place in the flat text list, with the status labels located
 * by their position after the cell label, and compare dates through the same FormatLocal the app
 * uses. Server data is edited in the before callback under the state lock, so the app loads the
 * changed data, and it is read back under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SyreRix.Core.SharedKernel.Extensions;
using SyreRix.Forms;
using TmsStub;
using Xamarin.Forms;
using Xunit;

namespace SyreRix.Tests
{
    /// <summary>Job 15: the driver's profile, service history, in / out of service and the driver list.</summary>
    public class JobsDriverTests
    {
        /// <summary>
        /// ParseDate gives a nullable date; Value throws if the node holds no date.
        /// </summary>
        static string Local(JsonNode date) => TmsState.ParseDate(date).Value.FormatLocal();

        /// <summary>
        /// The profile loads asynchronously, so this waits for the driver's name before returning
        /// the shown page, which it reads on the main thread.
        /// </summary>
        static MyProfilePage OpenProfile(AppRun run, string name = "Dana Miller")
        {
            run.SelectTab("Profile");
            run.WaitFor(() => run.Texts().Contains(name), what: "the profile of " + name);
            return (MyProfilePage)run.OnMain(() => run.Shown);
        }

        /// <summary>The status label and its description: the second and third labels after the cell.</summary>
        static (Label status, Label description) StatusLabels(AppRun run)
        {
            var labels = run.Find<Label>();
            // If no label has that text, FindIndex gives -1 and the labels at positions 0 and 1
            // are returned instead.
            var cell = labels.FindIndex(l => l.Text == "2145550147");
            return (labels[cell + 1], labels[cell + 2]);
        }

        /// <summary>The service history rows as the list's cells show them.</summary>
        static List<string> HistoryRows(AppRun run)
        {
            // Each realised ViewCell's texts are joined with " | ", so a row reads like "date |
            // Approved | Home Time | 1 day, 23 hrs".
            var views = run.OnMain(() => ((ITemplatedItemsView<Cell>)run.Find<ListView>().Single()).TemplatedItems.Select(c => ((ViewCell)c).View).ToList());
            return views.Select(v => string.Join(" | ", run.Texts(v))).ToList();
        }

        /// <summary>
        /// Fires a tap on the row at that index without a cell object.
        /// </summary>
        static void TapRow(AppRun run, int index) => run.OnMain(() => run.Find<ListView>().Single().NotifyRowTapped(index, null));

        /// <summary>
        /// The pop task is not awaited; callers wait for the page they expect.
        /// </summary>
        static void Back(AppRun run) => run.OnMain(() => { run.Shown.Navigation.PopAsync(); });

        [Fact]
        public void Profile_ShowsDriverStatusVehicleTrailersAndHistory()
        {
            using var run = AppRun.Start();
            OpenProfile(run);
            JsonNode history;
            lock (run.Tms.State)
                history = run.Tms.State.Drivers[0]["ServiceHistories"].DeepClone();

            // Every text from the driver's name to the end must match in order, so any extra or
            // missing field fails.
            Assert.Equal(new[]
            {
                "Dana Miller", "dana.miller@lonestar.example", "2145550147", "Out of Service",
                $"Due to come back In Service on {Local(history[0]["InServiceDate"])} at Dallas, TX",
                "Vehicle", "T-118", "Available", "Trailers", "TR-5301", "Available", "TR-5302", "Available",
                "Confirm In Service", "Request Out Of Service", "Service History",
            }, run.Texts().SkipWhile(t => t != "Dana Miller"));
            var status = StatusLabels(run).status;
            // An out-of-service driver's status is shown in blue.
            Assert.Equal(Color.Blue, run.OnMain(() => status.TextColor));
            // Durations use singular and plural units and skip zero parts, e.g. "2 days, 1 hr, 30
            // mins" and "2 days".
            Assert.Equal(new[]
            {
                $"{Local(history[0]["OutServiceDate"])} | Approved | Home Time | 1 day, 23 hrs",
                $"{Local(history[1]["OutServiceDate"])} | Approved | Maintenance | 2 days, 1 hr, 30 mins",
            }, HistoryRows(run));

            // A record with a note shows it in its own frame; one without has no note frame.
            TapRow(run, 0);
            run.WaitFor(() => run.Shown is ServiceHistoryPage);
            var texts = run.Texts();
            // The detail page opens with the out-of-service fields and ends with the confirmation
            // fields and the note.
            Assert.Equal(new[] { "Out of Service", Local(history[0]["OutServiceDate"]), "At", "Dallas, TX", "Reason", "Home Time" }, texts.Take(6));
            Assert.Equal(new[] { "Confirmed", "No", "Driver can Confirm?", "Yes", "Note", "Family weekend." }, texts.Skip(texts.Count - 6));
            Back(run);
            run.WaitFor(() => run.Shown is MyProfilePage);
            TapRow(run, 1);
            run.WaitFor(() => run.Shown is ServiceHistoryPage && run.Texts().Contains("Fort Worth, TX"));
            // The second record is confirmed and has no note, so the list ends at "Driver can
            // Confirm?" "No".
            Assert.Equal(new[] { "Confirmed", "Yes", "Driver can Confirm?", "No" }, run.Texts().TakeLast(4));
        }

        [Fact]
        public void ConfirmInService_AsksFirst_YesPostsThePositionAndShowsInService()
        {
            using var run = AppRun.Start();
            var page = OpenProfile(run);
            var offMain = AppRun.ChangesOffMain(run.OnMain(() => (System.ComponentModel.INotifyPropertyChanged)page.BindingContext));
            const string ask = "In Service: Are you sure you want to place yourself in service?";

            // The answer is set before the tap, so the question takes "No" as soon as it opens.
            run.Answer("No").Tap("Confirm In Service");
            run.WaitForDialog(ask);
            // An empty main-thread call lets work already queued there run before the server state
            // is read.
            run.OnMain(() => { });
            lock (run.Tms.State)
                Assert.True((bool)run.Tms.State.Drivers[0]["ServiceStatus"]["OutService"]);

            run.Answer("Yes").Tap("Confirm In Service");
            run.WaitFor(() => run.Texts().Contains("In Service"), what: "the new status");
            // The server no longer offers ConfirmInService, so the button goes.
            Assert.Equal(new[] { "In Service", "No plans to go Out of Service", "Vehicle" }, run.Texts().SkipWhile(t => t != "In Service").Take(3));
            Assert.DoesNotContain("Confirm In Service", run.Texts());
            var status = StatusLabels(run).status;
            // In service is shown in green.
            Assert.Equal(Color.Green, run.OnMain(() => status.TextColor));
            lock (run.Tms.State)
            {
                var record = run.Tms.State.Drivers[0]["ServiceHistories"][0];
                Assert.True((bool)record["IsConfirmed"]);
                // The posted position is stored as the record's in-service coordinates.
                Assert.Equal((32.7767, -96.797), ((double)record["InServiceLat"], (double)record["InServiceLng"]));
            }
            // "No" posted nothing: a second confirmation would have been refused with an error.
            Assert.Equal(new[] { ask, ask }, run.Dialogs);
            Assert.Equal(0, offMain());
        }

        [Fact]
        public void RequestOutOfService_RefusesIncomplete_PostsAndShowsInHistory()
        {
            using var run = AppRun.Start();
            OpenProfile(run);
            run.Tap("Request Out Of Service");
            run.WaitFor(() => run.Shown is RequestOutOfServicePage && run.Texts().Contains("Request"));

            // A request with nothing chosen is refused first for its missing reason.
            run.Tap("Request");
            run.WaitForDialog("Error: You must specify a reason.");
            var dates = run.Find<DatePicker>();
            var times = run.Find<TimePicker>();
            run.OnMain(() =>
            {
                // Index 3 in the reason picker is the reason whose ID is 4, which the server
                // record shows as 4.0 and the history as "Vacation".
                run.Find<Picker>().Single().SelectedIndex = 3;
                // Equal in and out dates and times count as not after, which triggers the ordering
                // error.
                dates[1].Date = dates[0].Date;
                times[1].Time = times[0].Time;
            });
            run.Tap("Request");
            run.WaitForDialog("Error: The in service date must be after the out of service date.");

            run.OnMain(() =>
            {
                // Two days later gives the "2 days" duration in the new history row.
                dates[1].Date = dates[0].Date.AddDays(2);
                run.Find<Editor>().Single().Text = "Family trip";
            });
            // The expected out date is the date picker plus the time picker, converted to UTC,
            // which is how the server stores it.
            var outDate = run.OnMain(() => (dates[0].Date + times[0].Time).ToUniversalTime());
            run.Tap("Request");
            run.WaitFor(() => run.Shown is MyProfilePage, what: "the profile after the request");
            lock (run.Tms.State)
            {
                var record = run.Tms.State.Drivers[0]["ServiceHistories"][0];
                // Num gives a double, so the reason ID compares as 4.0.
                Assert.Equal((4.0, "Family trip", outDate), (TmsState.Num(record["Reason"]["ID"]), (string)record["StatusNote"], TmsState.ParseDate(record["OutServiceDate"]).Value));
            }

            // The profile shows the request once it reloads (Refresh).
            run.TapToolbar("Refresh");
            // The new request raises the history from two rows to three.
            run.WaitFor(() => HistoryRows(run).Count == 3, what: "the request in the history");
            // The newest request is listed first and is still Pending.
            Assert.Equal($"{outDate.FormatLocal()} | Pending | Vacation | 2 days", HistoryRows(run)[0]);
            Assert.Contains($"Due to go out of service on {outDate.FormatLocal()} at Dallas, TX", run.Texts());
        }

        [Fact]
        public void TwoDrivers_ProfileTabIsTheDriverList_EachOpensItsProfile()
        {
            using var run = AppRun.Start(before: r =>
            {
                lock (r.Tms.State)
                {
                    // The clones copy every field of the first driver and carrier; the new IDs and
                    // DriverID 22 link the new carrier to the new driver.
                    var driver = r.Tms.State.Drivers[0].DeepClone().AsObject();
                    driver["ID"] = 22;
                    driver["Name"] = "Sam Ortiz";
                    r.Tms.State.Drivers.Add(driver);
                    var carrier = r.Tms.State.Carriers[0].DeepClone().AsObject();
                    carrier["ID"] = 12;
                    carrier["CarrierName"] = "Red River Freight";
                    carrier["DriverID"] = 22;
                    r.Tms.State.Carriers.Add(carrier);
                }
            });
            // With two drivers the Profile tab is the driver list rather than a profile.
            Assert.IsType<DriverListPage>(run.SelectTab("Profile"));
            // The list is empty until its ItemsSource is set.
            run.WaitFor(() => run.Find<ListView>().Single().ItemsSource != null);
            // Each row is a TextCell holding a carrier's name, in server order.
            Assert.Equal(new[] { "Lone Star Logistics", "Red River Freight" },
                run.OnMain(() => ((ITemplatedItemsView<Cell>)run.Find<ListView>().Single()).TemplatedItems.Select(c => ((TextCell)c).Text).ToArray()));

            // Rows are opened in reverse order; each profile is titled with its carrier's name,
            // and Back returns to the list.
            foreach (var (index, carrier, name) in new[] { (1, "Red River Freight", "Sam Ortiz"), (0, "Lone Star Logistics", "Dana Miller") })
            {
                TapRow(run, index);
                run.WaitFor(() => run.Shown is MyProfilePage && run.Texts().Contains(name), what: name + "'s profile");
                Assert.Equal(carrier, run.OnMain(() => run.Shown.Title));
                Back(run);
                run.WaitFor(() => run.Shown is DriverListPage);
            }
        }

        /// <summary>StatusLabel and StatusColor (private to MyProfilePage) as the profile shows them.</summary>
        [Theory]
        [InlineData(501, "{\"OutService\":false,\"IsFuture\":false,\"IsConfirmed\":false}", "On a Load", "No plans to go Out of Service", "orange")]
        [InlineData(501, "{\"OutService\":false,\"IsFuture\":true,\"IsConfirmed\":true}", "In Service", "Due to go out of service on {out} at Waco, TX", "orange")]
        [InlineData(null, "{\"OutService\":false,\"IsFuture\":true,\"IsConfirmed\":true}", "In Service", "Due to go out of service on {out} at Waco, TX", "green")]
        [InlineData(null, "{\"OutService\":false,\"IsFuture\":false,\"IsConfirmed\":true}", "In Service", "No plans to go Out of Service", "green")]
        [InlineData(null, "{\"OutService\":false,\"IsFuture\":false,\"IsConfirmed\":false}", "In Service", "No plans to go Out of Service", "yellow")]
        [InlineData(null, "{\"OutService\":true,\"IsFuture\":true,\"IsConfirmed\":false}", "Out of Service", "Due to come back In Service on {in} at Austin, TX", "green")]
        [InlineData(null, "{\"OutService\":null,\"IsFuture\":false,\"IsConfirmed\":true}", "", "", "")]
        [InlineData(null, "null", "", "", "")]
        public void Profile_StatusTextAndColour_FollowTheServiceStatus(int? manifestId, string status, string label, string description, string color)
        {
            // Fixed UTC instants; the {out} and {in} placeholders in the expected texts are
            // replaced with their FormatLocal forms.
            var outDate = new DateTime(2030, 5, 1, 15, 0, 0, DateTimeKind.Utc);
            var inDate = new DateTime(2030, 5, 4, 13, 30, 0, DateTimeKind.Utc);
            using var run = AppRun.Start(before: r =>
            {
                lock (r.Tms.State)
                {
                    var driver = r.Tms.State.Drivers[0];
                    // A non-null ManifestID gives "On a Load" when no change is planned, and
                    // orange even when in service with a planned change.
                    driver["Vehicle"]["ManifestID"] = manifestId;
                    // The text "null" parses to a null node, so no dates are added and
                    // ServiceStatus is set to null.
                    var serviceStatus = JsonNode.Parse(status);
                    if (serviceStatus != null)
                    {
                        serviceStatus["OutServiceDate"] = TmsState.Date(outDate);
                        serviceStatus["OutServiceCity"] = "Waco";
                        serviceStatus["InServiceDate"] = TmsState.Date(inDate);
                        serviceStatus["InServiceCity"] = "Austin";
                    }
                    driver["ServiceStatus"] = serviceStatus;
                }
            });
            OpenProfile(run);
            var (statusLabel, descriptionLabel) = StatusLabels(run);
            // Labels with no text give null, compared here as "".
            Assert.Equal((label, description.Replace("{out}", outDate.FormatLocal()).Replace("{in}", inDate.FormatLocal())),
                run.OnMain(() => (statusLabel.Text ?? "", descriptionLabel.Text ?? "")));
            // An empty colour means Color.Default; otherwise the name is converted with
            // ColorTypeConverter.
            Assert.Equal(color == "" ? Color.Default : (Color)new ColorTypeConverter().ConvertFromInvariantString(color), run.OnMain(() => statusLabel.TextColor));
        }
    }
}
