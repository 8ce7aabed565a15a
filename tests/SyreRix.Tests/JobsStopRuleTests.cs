/*
 * Checks rules beneath the stop pages: each entry validation behaviour is attached to a bare Entry
 * and judged after one text change, the delivered page's map is fed pins and its distance label
 * and centre are read back, and a stop opened with edited phone fields is checked for its
 * formatted rows and for the parse failures written to the day's log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyreRix.Forms.Behaviors;
using SyreRix.Forms.Events;
using SyreRix.SharedKernel.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xunit;
using static SharedKernel.ManifestService.ManifestViewModel;
using static SyreRix.Tests.JobsStopTests;

namespace SyreRix.Tests
{
    /// <summary>The rules under the stop jobs: entry validation, the delivery map, phone numbers.</summary>
    public class JobsStopRuleTests
    {
        [Theory]
        [InlineData("required", "   ", false, "Field is required")]
        [InlineData("required", "Ken Wu", true, "Field is required")]
        [InlineData("integer", "12", true, "Field must be whole number")]
        [InlineData("integer", "1.5", false, "Field must be whole number")]
        [InlineData("numeric", "1.5", true, "Field must have a numeric value")]
        [InlineData("numeric", "18 t", false, "Field must have a numeric value")]
        public void EntryBehaviours_JudgeTheTextAndMarkTheEntry(string kind, string text, bool valid, string error)
        {
            // The cast gives both branches of the conditional the common BaseBehavior<Entry> type;
            // kind picks the rule, and through the expected error, the message that rule reports.
            BaseBehavior<Entry> behaviour = kind == "required" ? new EntryRequiredValidationBehavior()
                : kind == "integer" ? new IntegerValidationBehavior() : (BaseBehavior<Entry>)new NumericValidationBehavior();
            // Starting from non-empty text makes the assignment below a real change in every case,
            // the blank one included, so the attached behaviour has a change to judge.
            var entry = new Entry { Text = "x" };
            entry.Behaviors.Add(behaviour);

            entry.Text = text;

            // Typing marks the entry: required tints the background, the number rules colour the text.
            if (kind == "required")
                Assert.Equal(valid ? Color.Transparent : Color.FromRgba(1, 0, 0, 0.2), entry.BackgroundColor);
            else
                Assert.Equal(valid ? Color.Default : Color.Red, entry.TextColor);
            Assert.Equal(valid, behaviour.GetIsValid(entry));
            // The error text is the rule's fixed message even when the text passes, so the valid
            // and invalid rows of one rule expect the same string.
            Assert.Equal(error, behaviour.GetErrorText(entry));
        }

        [Fact]
        public void CenterMap_DistanceIsTheDiagonalOfThePins()
        {
            using var run = AppRun.Start();
            var page = run.OnMain(() => new DeliveredEventPage(new List<OrderViewModel>()));
            var label = run.OnMain(() => page.FindByName<Label>("DeliveredDistanceLabel"));
            var map = run.OnMain(() => page.FindByName<Map>("DeliveredMap"));

            page.AddMapPin(30.2602f, -97.7347f, "Stop", null);
            // AddMapPin is called from the test thread, so the label is polled until the page has
            // updated it; with one pin the centre is that pin and the distance is 0.
            run.WaitFor(() => label.Text == "0 miles away", what: "one pin");
            Assert.Equal((30.2602, -97.7347), run.OnMain(() => (Math.Round(map.VisibleRegion.Center.Latitude, 4), Math.Round(map.VisibleRegion.Center.Longitude, 4))));

            // A second pin moves the centre to the midpoint: latitudes 30.2602 and 32.7767 average
            // to 31.5184, and the label gives the distance in whole miles.
            page.AddMapPin(32.7767f, -96.797f, "Current Position", null);
            run.WaitFor(() => label.Text == "182 miles away", what: "two pins");
            Assert.Equal((31.5184, -97.2659), run.OnMain(() => (Math.Round(map.VisibleRegion.Center.Latitude, 4), Math.Round(map.VisibleRegion.Center.Longitude, 4))));
        }

        [Theory]
        [InlineData("not-a-number", null, "x", "Phone", "Cell", "Could not parse phone number.|Could not parse cell number.")]
        [InlineData("+44 20 7946 0958", " ", null, "Phone | 020 7946 0958", "", null)]
        [InlineData(null, "12", "469.555.0188", "", "Cell | (469) 555-0188", null)]
        [InlineData("214-555-0123 ", "9", "", "Phone | (214) 555-0123 | Ext | 9", "", null)]
        public void StopContact_PhoneNumbersFormattedAsUsNational(string phone, string ext, string cell, string phoneRow, string cellRow, string logged)
        {
            // The edits run in OpenStop's before step, so the stop page is built from these phone
            // fields.
            using var run = OpenStop(1001, 2, r =>
            {
                var numbers = Stop(r, 1001, 2)["Contact"]["Phone"];
                numbers["PhoneNumber"] = phone;
                numbers["PhoneExt"] = ext;
                numbers["CellPhone1"] = cell;
            });
            var page = run.OnMain(() => run.Shown);

            // An unparseable number leaves only the row's caption and is logged; a missing number
            // empties its row even with an extension; a blank extension is dropped; a number with
            // its own country code keeps that country's national form.
            Assert.Equal(phoneRow, string.Join(" | ", run.Texts(run.OnMain(() => page.FindByName<StackLayout>("PhoneNumberLayout")))));
            Assert.Equal(cellRow, string.Join(" | ", run.Texts(run.OnMain(() => page.FindByName<StackLayout>("StopContactCellLayout")))));
            // The run's data folder is new, so today's log holds only this run.
            using var file = new FileStream(FileLogger.DateFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var log = new StreamReader(file).ReadToEnd();
            // Only the two parse messages are searched for in the log, in this order; a null
            // expectation means neither may appear.
            Assert.Equal(logged?.Split('|') ?? new string[0], new[] { "Could not parse phone number.", "Could not parse cell number." }.Where(log.Contains));
        }
    }
}
