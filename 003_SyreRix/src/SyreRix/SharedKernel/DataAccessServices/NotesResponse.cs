/*
 * Carries a list of notes, each with text, a color and a deleted flag; the list starts empty, not
 * null.
 */
using System.Collections.Generic;

namespace SyreRix.SharedKernel.DataAccessServices
{
    public class NotesResponse
    {
        public IList<Note> Notes { get; set; } = new List<Note>();

        public class Note
        {
            public string NoteText { get; set; }
            public string NoteColor { get; set; }
            public bool IsDeleted { get; set; }
        }
    }
}
