/*
 * Holds the stop notes in an observable collection that reports its own adds and removes;
 * PropertiesChanged sends an empty property name so bindings reread every property.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SyreRix.SharedKernel.DataAccessServices;

namespace SyreRix.Forms.Events
{
    /// <summary>
    /// Bound by DeliveredEventPage: the stop's notes.
    /// </summary>
    public class DeliverEventViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<NotesResponse.Note> Notes { get; } = new ObservableCollection<NotesResponse.Note>();

        public void PropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
