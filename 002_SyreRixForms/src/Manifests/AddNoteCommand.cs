/*
 * Carries a batch of notes to add, each with its text, priority, colour, an optional source
 * customer, and flags for where the note is shared, whether it is for billing or the invoice, and
 * whether it needs acknowledgement.
 */
using Newtonsoft.Json;

namespace SyreRix.Forms.Manifests
{
    public class AddNoteCommand
    {
        public Note[] Notes { get; set; }

        public class Note
        {
            public int NoteID { get; set; }

            public string NoteText { get; set; }

            public int Priority { get; set; }

            public string Color { get; set; }

            /// <summary>
            /// Nullable, so a note can carry no source customer at all.
            /// </summary>
            public int? CopiedFromCustomerID { get; set; }

            public bool ShareWithCustomer { get; set; }

            public bool ShareWithCarrier { get; set; }

            public bool ShareOnBOL { get; set; }

            public bool ShareWithDriver { get; set; }

            public bool ShareOnLoadPosting { get; set; }

            public bool BillingNote { get; set; }

            public bool ShowOnInvoice { get; set; }

            public bool RequiresAcknowledgement { get; set; }
        }

    }
}
