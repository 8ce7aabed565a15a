/*
 * Holds the display data for one stop of a manifest: the event type, location, icons, status
 * colour, schedule, customer, note count, layout values for the first line, and a selection
 * command. Two members are computed from the others: the formatted schedule and whether the stop
 * has notes. Code in this assembly sets the order number, layout values and customer through
 * internal setters, while other code can set any other value.
 */
using System;
using System.Windows.Input;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.UIHelpers;
using Xamarin.Forms;
using SyreRix.Core.SharedKernel.Extensions;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using SyreRix.SharedKernel.Services;
using SyreRix.Forms.Manifests;
using SyreRix.SharedKernel.Contracts;
using SharedKernel.Extensions;

namespace SyreRix.Forms.Manifests
{
    public class StopViewModel
    {
        public int ManifestStop { get; set; }

        public string EventType { get; set; }

        public string Location { get; set; }

        public ImageSource Image { get; set; }

        public ImageSource StatusIcon { get; set; }

        public Color StatusColor { get; set; }

        public DateTime? Scheduled { get; set; }

        /// <summary>
        /// Formatted scheduled date and time
        /// </summary>
        public string ScheduledString
        {
            // Returns an empty string when there is no schedule. Otherwise it formats the time for
            // LocalTimeZone and trims spaces from both ends.
            get
            {
                if (!Scheduled.HasValue) return "";

                // Reads LocalTimeZone at each access, so that property must be set before the
                // string is shown.
                var formattedDate = Scheduled.Value.FormatLocal(LocalTimeZone);
                return formattedDate.Trim(' ');
            }
        }

        public TimeZoneViewModel LocalTimeZone { get; set; }

        /// <summary>
        /// Internal setter, so only code in this assembly can assign this value.
        /// </summary>
        public int OrderNumber { get; internal set; }

        public StackOrientation FirstLineOrientation { get; internal set; }

        public TextAlignment FirstLineDateTextAlignment { get; internal set; }

        public LayoutOptions FirstLineDateHorizontalOptions { get; internal set; }

        public int ImageSize { get; internal set; }

        public string Customer { get; internal set; }

        public int NoteCount { get; set; }

        public bool HasNotes
        {
            get
            {
                // True only when the count is positive; zero or a negative count gives false.
                return NoteCount > 0;
            }
        }

        public ICommand OnSelection { get; set; }
    }
}
