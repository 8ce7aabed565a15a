/*
 * Drives the Active Work, Workload, offer and manifest pages through simulated taps, pulls and
 * toolbar presses. Each step then waits for the UI to settle. Server data is changed between steps
 * under a lock on the shared state, so later reloads see the edits. The helpers read rows and
 * texts on the main thread, and answers to dialogs are queued before the tap that raises them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using SyreRix.Forms;
using SyreRix.Forms.Manifests;
using SyreRix.Forms.UIHelpers;
using Xamarin.Forms;
using Xunit;

namespace SyreRix.Tests
{
    /// <summary>Jobs 7–9: Active Work, Workload and offers, the manifest page and its sub-pages.</summary>
    public class JobsWorkTests
    {
        /// <summary>
        /// Searches manifests and offers together by ID. Single throws if the ID is missing or
        /// appears in both lists.
        /// </summary>
        static JsonObject Manifest(AppRun run, int id) =>
            run.Tms.State.Manifests.Concat(run.Tms.State.Offers).Select(m => m.AsObject()).Single(m => (int)m["ID"] == id);

        /// <summary>
        /// Every change to server state goes through this lock, so a request served while the edit
        /// runs never sees a half-changed manifest.
        /// </summary>
        static void Edit(AppRun run, Action<JsonObject> edit)
        {
            lock (run.Tms.State)
                edit(run.Tms.State.Root);
        }

        static void SetActive(AppRun run, params int[] ids)
        {
            // Replaces every manifest's Active flag, so calling it with no IDs makes none active.
            Edit(run, _ => { foreach (var m in run.Tms.State.Manifests) m["Active"] = ids.Contains((int)m["ID"]); });
        }

        /// <summary>The texts of each row of the list, as its cells show them.</summary>
        static List<List<string>> Rows(AppRun run, ListView list) => run.OnMain(() =>
        {
            // The cell views are gathered on the main thread. Their texts are then read per row
            // after that call returns.
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            return Enumerable.Range(0, items.Count).Select(i => ((ViewCell)items[i]).View).ToList();
        }).Select(v => run.Texts(v)).ToList();

        /// <summary>A user's tap on a row (ItemTapped and ItemSelected, as the renderer raises them).</summary>
        static void TapRow(AppRun run, ListView list, int index) => run.OnMain(() => list.NotifyRowTapped(index, cell: null));

        /// <summary>A user's pull on the list (the renderer's refresh call).</summary>
        static void Pull(AppRun run, ListView list) => run.OnMain(() => ((IListViewController)list).SendRefreshing());

        /// <summary>Taps the blue link text (the span's tap gesture of a LinkLabelCommand).</summary>
        static void TapLink(AppRun run, string text) => run.OnMain(() =>
        {
            var label = (Label)run.Find<LinkLabelCommand>().First(l => l.Text == text && l.IsVisible).Content;
            foreach (var tap in label.FormattedText.Spans[0].GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(label);
        });

        /// <summary>
        /// PopAsync is not awaited. Callers that need the previous page wait for it through their
        /// next WaitFor.
        /// </summary>
        static void Back(AppRun run) => run.OnMain(() => { run.Shown.Navigation.PopAsync(); });

        /// <summary>
        /// Matching the title alone is not enough, because the page can show before its profile has
        /// loaded. The check also requires ViewModel.IsLoaded.
        /// </summary>
        static bool Showing(AppRun run, string title) => run.Shown is ManifestPage p && p.Title == title
            && p.Content is ManifestProfile profile && profile.ViewModel.IsLoaded;

        [Fact]
        public void ActiveWork_SeveralNoneAndOneManifest()
        {
            // 5002 offers an advance without a currency: its page shows no advance row.
            using var run = AppRun.Start(before: r => Edit(r, _ => Manifest(r, 1002)["Advance"] = JsonNode.Parse("{\"Allowed\":300,\"Step\":100,\"Currency\":null}")));
            // With more than one active manifest, the Active Work tab opens as a list rather than
            // a single manifest page.
            var page = (ManifestActiveList)run.Shown;
            var list = page.FindByName<ListView>("ManifestsListView");
            run.WaitFor(() => list.ItemsSource != null);

            var rows = Rows(run, list);
            Assert.Equal(new[] { "Manifest #5001", "Dispatched", "70001" }, rows[0].Take(3));
            Assert.Equal(new[] { "Manifest #5002", "Dispatched", "70002, 70003" }, rows[1].Take(3));
            TapRow(run, list, 1);
            run.WaitFor(() => Showing(run, "Manifest #5002"));
            // The advance row is hidden because the advance set in the start hook has no currency.
            Assert.DoesNotContain("Adv", run.Texts());

            // Back on the list, nothing is active any more: a pull shows the empty label.
            Back(run);
            // Waiting for the list to stop refreshing keeps the next pull from overlapping a
            // refresh that is still running.
            run.WaitFor(() => !list.IsRefreshing);
            SetActive(run);
            Pull(run, list);
            // An empty result hides the list itself, so the wait checks visibility as well as
            // refreshing.
            run.WaitFor(() => !list.IsVisible && !list.IsRefreshing);
            Assert.Contains("No Active Manifest", run.Texts());

            // Refresh loads the home again into new tabs, where the one active manifest opens directly.
            SetActive(run, 1001);
            var tabs = run.Tabs;
            run.TapToolbar("Refresh");
            // The tab page is compared by reference, so only a newly built TabbedMainPage counts.
            // With one active manifest, that tab shows the manifest page directly.
            run.WaitFor(() => run.CurrentPage is TabbedMainPage t && t != tabs && Showing(run, "Manifest #5001"));
        }

        [Fact]
        public void Workload_MonthsOffersAndReject()
        {
            using var run = AppRun.Start();
            var page = (ManifestsList)run.SelectTab("Workload");
            var list = page.FindByName<ListView>("ManifestsListView");
            var offers = page.FindByName<ListView>("OfferListView");
            var month = page.FindByName<Label>("MonthLabel");
            // The offers tab title carries the offer count, so the test waits until the count
            // appears before selecting the tab by that title.
            run.WaitFor(() => run.Tabs.Children.Any(c => c.Title == "Offers (1)"));
            page = (ManifestsList)run.SelectTab("Offers (1)");

            var now = DateTime.Now;
            // The month label uses the invariant month name, so the expected text does not depend
            // on the machine's culture.
            Assert.Equal(now.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture) + " - " + now.Year, run.OnMain(() => month.Text));
            Assert.Equal(new[] { "Manifest #5001", "Manifest #5002" }, Rows(run, list).Select(r => r[0]));
            Assert.Equal("Offer #5101", Rows(run, offers).Single()[0]);

            var queries = new List<string>();
            // The logger may run on the server's thread, so the list is locked while adding.
            run.Tms.Log = line => { lock (queries) queries.Add(line); };
            run.TapView(page.FindByName<View>("PreviousMonthButton"));
            run.WaitFor(() => list.ItemsSource is IList<ManifestListItemModels.Manifest> t && t.Count == 1);
            Assert.Equal(new[] { "Manifest #5000", "Completed", "70000" }, Rows(run, list).Single().Take(3));
            var previous = now.AddMonths(-1);
            // AddMonths handles the year change: from January, the query asks for month 12 of the
            // previous year.
            Assert.Contains(queries, q => q.Contains($"/manifests?month={previous.Month}&year={previous.Year}"));

            run.TapView(page.FindByName<View>("NextMonthButton"));
            run.WaitFor(() => list.ItemsSource is IList<ManifestListItemModels.Manifest> t && t.Count == 2 && !list.IsRefreshing);
            // The first Next returns to the current month; the second moves one month ahead, where
            // the server has no manifests and the empty view shows.
            run.TapView(page.FindByName<View>("NextMonthButton"));
            run.WaitFor(() => page.FindByName<Label>("ManifestsListEmptyView").IsVisible && !list.IsVisible);
            var next = now.AddMonths(1);
            Assert.Contains(queries, q => q.Contains($"/manifests?month={next.Month}&year={next.Year}"));

            run.TapToolbar("Today");
            run.WaitFor(() => list.IsVisible && list.ItemsSource is IList<ManifestListItemModels.Manifest> t && t.Count == 2);
            TapRow(run, list, 1);
            run.WaitFor(() => Showing(run, "Manifest #5002"));
            Back(run);

            // An offer opens its manifest page too, whose Reject needs a reason.
            TapRow(run, offers, 0);
            run.WaitFor(() => Showing(run, "Manifest #5101"));
            run.TapToolbar("Reject");
            run.WaitFor(() => run.Shown is RejectOfferPage);
            // The OK answer is queued before the tap, so the alert about the missing reason is
            // dismissed when it appears.
            run.Answer("OK").Tap("Reject");
            run.WaitForDialog("You must specify a reason.");
            run.OnMain(() =>
            {
                run.Shown.FindByName<Picker>("Reason").SelectedIndex = 1;
                run.Shown.FindByName<Editor>("Comment").Text = "Too far north";
            });
            run.Tap("Reject");
            run.WaitFor(() => run.Shown is ManifestsList);
            var rejected = run.Tms.State.RejectedOffers.Single();
            // The recorded reason ID comes from picker index 1. The note is the comment text
            // entered above.
            Assert.Equal((5101, 2702, "Too far north"), ((int)rejected["Offer"]["ManifestNumber"], (int)rejected["Reason"]["ID"], (string)rejected["Note"]));

            // The list keeps the offer until a pull reloads it; then the tab is "Workload" again.
            Assert.True(run.OnMain(() => page.FindByName<Frame>("OfferFrame").IsVisible));
            Pull(run, offers);
            run.WaitFor(() => !page.FindByName<Frame>("OfferFrame").IsVisible);
            Assert.Contains("Workload", run.OnMain(() => run.Tabs.Children.Select(c => c.Title).ToList()));

            // A new offer, with two pulls at once: the list shows it, once.
            Edit(run, _ => { var offer = rejected["Offer"].DeepClone(); offer["ManifestNumber"] = 5109; run.Tms.State.Offers.Add(offer); });
            Pull(run, offers);
            Pull(run, list);
            run.WaitFor(() => page.FindByName<Frame>("OfferFrame").IsVisible && !offers.IsRefreshing && !list.IsRefreshing);
            // The pause gives a late second load time to arrive. A duplicate row would then show
            // in the assertion that follows.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(new[] { "Offer #5109" }, Rows(run, offers).Select(r => r[0]));
            // The tab title goes back to counting offers once the list holds one again.
            Assert.Contains("Offers (1)", run.OnMain(() => run.Tabs.Children.Select(c => c.Title).ToList()));
        }

        /// <summary>
        /// Manifest 5001 alone is active, with a second order (attribute without comment, no reference numbers)
        /// and a second movement of its first order: the Active Work tab opens it directly.
        /// </summary>
        static AppRun OpenManifest5001() => AppRun.Start(before: r =>
        {
            SetActive(r, 1001);
            Edit(r, _ =>
            {
                var orders = Manifest(r, 1001)["Orders"].AsArray();
                // The copy of the first order has empty reference numbers, notes and attributes.
                // It adds a second movement without adding new header text.
                var again = orders[0].DeepClone();
                again["ReferenceNumbers"] = new JsonArray();
                again["Notes"] = new JsonArray();
                again["Attributes"] = new JsonArray();
                orders.Add(again);
                // The new order has an attribute with a null comment, and the page still shows its
                // name.
                orders.Add(JsonNode.Parse("{\"OrderID\":309,\"OrderNumber\":70009,\"ReferenceNumbers\":[],\"Attributes\":[{\"Name\":\"Tarp Required\",\"Comment\":null}],\"Notes\":[],\"BOLs\":[]}"));
            });
        });

        [Fact]
        public void ManifestPage_HeaderStopsNotesAndAddNote()
        {
            using var run = OpenManifest5001();
            run.WaitFor(() => Showing(run, "Manifest #5001"));
            var texts = run.Texts();
            // The header lists order numbers without a space ("70001,70009"), unlike the list
            // rows. The copied order's number appears only once.
            foreach (var text in new[] { "Manifest #5001 Info", "70001,70009", "225 mi", "15 mi", "1,125.00 USD", "ESTIMATE", "300.00 USD ESTIMATE",
                "DH", "Lone Star Yard", "Fort Worth, TX", "70001 - Pick Up", "Brazos Foods DC", "Dallas, TX", "70001 - Delivery",
                "Call receiver 30 minutes before arrival.", "Temperature Controlled - Keep at 34F", "Team Driver", "Tarp Required" })
                Assert.Contains(text, texts);
            Assert.DoesNotContain("Old gate code 1234.", texts);
            Assert.DoesNotContain("Empty Start", texts);
            // Only the stop status icons use a blue or transparent tint. That matches the In
            // Transit and unknown rows of the rule test.
            var status = run.Find<TintedImage>().Where(i => i.TintColor == Color.Blue || i.TintColor == Color.Transparent).ToList();
            Assert.Equal(new[] { "in_transit.png", null }, status.Select(i => (i.Source as FileImageSource)?.File));

            // Two orders: the sheet picks one; a blank note sends nothing, a note is posted to that order and shown.
            var profile = run.Find<ManifestProfile>().Single();
            var addNote = profile.FindByName<View>("AddNoteButton");
            // Two answers are queued: the order chosen in the action sheet, then a blank note. A
            // blank note is not posted.
            run.Answer("70009").Answer("  ").TapView(addNote);
            run.WaitForDialog("New Note");
            Assert.Contains("Order Number: 70001 | 70009", run.Dialogs);
            // Meanwhile dispatch took the documents away: the reloaded page offers none.
            Edit(run, _ => Manifest(run, 1001)["Documents"] = null);
            run.Answer("70009").Answer("Bring two tarps.").TapView(addNote);
            run.WaitFor(() => profile.ViewModel.IsLoaded && profile.ViewModel.Notes.Any(n => n.NoteText == "Bring two tarps."));
            Assert.Contains("Bring two tarps.", run.Texts());
            Assert.Null(run.OnMain(() => run.Find<LinkLabelCommand>().Single(l => l.Text == "Documents").Command));
            // The note is stored on order 309, the order chosen by number 70009 in the sheet.
            Assert.Equal("Bring two tarps.", (string)Manifest(run, 1001)["Orders"].AsArray().Single(o => (int)o["OrderID"] == 309)["Notes"].AsArray().Single()["NoteText"]);
        }

        [Fact]
        public void ManifestPage_ReferenceNumbersAndDocuments()
        {
            using var run = OpenManifest5001();
            run.WaitFor(() => Showing(run, "Manifest #5001"));
            TapLink(run, "70001,70009");
            run.WaitFor(() => run.Shown is ManifestOrderReferenceNumbers);
            // Only order 70001 is listed, because both added orders have no reference numbers.
            Assert.Equal(new[] { "Order 70001", "PO", "PO-88213", "Pickup #", "PU-4410" }, run.Texts());

            Back(run);
            TapLink(run, "Documents");
            run.WaitFor(() => run.Shown is ManifestPaperwork);
            var list = run.Shown.FindByName<ListView>("PaperworkListView");
            run.WaitFor(() => list.ItemsSource != null);
            Assert.Equal(new[] { "Bill of Lading", "BOL-70001-1.jpg" }, Rows(run, list).Single().Take(2));
            TapRow(run, list, 0);
            // Tapping a document starts an activity whose data is the document's URL on the
            // server.
            Assert.Equal(run.Tms.BaseUrl + "/manifests/1001/documents/801", run.Context.StartedActivities.Last().Data.ToString());

            Back(run);
            Edit(run, _ => Manifest(run, 1001)["Documents"] = new JsonArray());
            TapLink(run, "Documents");
            // An empty document array shows the No Documents label instead of rows.
            run.WaitFor(() => run.Shown is ManifestPaperwork p && p.FindByName<Label>("NoPaperworkLabel").IsVisible);
            Assert.Equal(new[] { "No Documents" }, run.Texts());
        }

        [Fact]
        public void ManifestPage_PaySummaryAndAdvance()
        {
            using var run = OpenManifest5001();
            run.WaitFor(() => Showing(run, "Manifest #5001"));
            TapLink(run, "1,125.00 USD");
            run.WaitFor(() => run.Shown is ManifestPaySummary p && p.BindingContext != null);
            // The pay total is 1,012.50 + 112.50 = 1,125.00, and the net total is 1,125.00 − 80.00
            // = 1,045.00.
            Assert.Equal(new[] { "Pay", "Line Haul", "1,012.50 USD", "Extra stop - Waco", "112.50 USD", "Pay Total", "1,125.00 USD",
                "Deductions", "Fuel Card", "80.00 USD", "Deduction Total", "80.00 USD", "Net Total", "1,045.00 USD" }, run.Texts());

            Back(run);
            TapLink(run, "300.00 USD ESTIMATE");
            // The page is ready once it has its binding context and its one Get Advance toolbar
            // item.
            run.WaitFor(() => run.Shown is ManifestPayAdvance p && p.BindingContext != null && p.ToolbarItems.Count == 1);
            var page = run.Shown;
            Assert.Equal(new[] { "Allowed", "300.00 USD", "Taken", "0.00 USD", "Remaining", "300.00 USD" }, run.Texts());
            var remaining = run.Find<Label>().Last();
            // Each tap takes one step of the allowance: 300 → 200 → 100 → 0. At zero the toolbar
            // item is removed.
            foreach (var left in new[] { "200.00 USD", "100.00 USD", "0.00 USD" })
            {
                run.TapToolbar("Get Advance");
                run.WaitFor(() => remaining.Text == left && page.ToolbarItems.Count == (left == "0.00 USD" ? 0 : 1));
            }
            Assert.Equal(new[] { "Allowed", "300.00 USD", "Taken", "300.00 USD", "Remaining", "0.00 USD" }, run.Texts());
            // Each advance is posted as a Pay Advance deduction on the manifest, so three taps
            // leave three of them.
            Assert.Equal(3, Manifest(run, 1001)["Deductions"].AsArray().Count(d => (string)d["DeductionType"] == "Pay Advance"));
        }
    }
}
