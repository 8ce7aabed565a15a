/*
 * Holds the manifest profile's display state as plain auto-properties that raise nothing on their
 * own. The page sets them and then calls PropertiesChanged, whose empty property name tells
 * bindings to reread every property, including the computed ones. The two observable collections
 * report their own adds and removes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using SyreRix.SharedKernel.DataAccessServices;
using SharedKernel.ManifestService;

namespace SyreRix.Forms.Manifests
{
    /// <summary>
    /// Bound by ManifestProfile; its values are plain properties, pushed to the bindings by
    /// PropertiesChanged.
    /// </summary>
    public class ManifestProfileViewModel : INotifyPropertyChanged
    {
        public ManifestProfileViewModel(ManifestProfile view)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsLoading { get; set; }
        /// <summary>The manifest's sections show once a manifest is set and not while it loads.</summary>
        public bool IsLoaded => !IsLoading && Manifest != null;
        public ManifestViewModel Manifest { get; set; }
        public string ManifestTitle { get; set; }
        public string OrderNumbers { get; set; }
        public ICommand ReferenceNumbersCommand { get; set; }
        public ICommand PaperworkPageCommand { get; set; }
        /// <summary>
        /// True once a paperwork command is set. Like the other computed flags, it reaches the page
        /// only on the next PropertiesChanged.
        /// </summary>
        public bool CanViewPaperworkPage => PaperworkPageCommand != null;
        public ICommand PayCommand { get; set; }
        public bool IsPayVisible { get; set; }
        public ICommand AdvanceCommand { get; set; }
        public bool IsAdvanceVisible { get; set; }
        public string AdvanceAmount { get; set; }
        /// <summary>
        /// Starts as an empty stop, so HasEmptyStart is false until a customer or location is set;
        /// for example, an empty Customer with Location "Dock 4" gives true.
        /// </summary>
        public StopViewModel EmptyStart { get; set; } = new StopViewModel();
        public bool HasEmptyStart => !string.IsNullOrEmpty(EmptyStart?.Customer) || !string.IsNullOrEmpty(EmptyStart?.Location);
        /// <summary>
        /// Shows the start time whenever Scheduled has a value, independently of HasEmptyStart.
        /// </summary>
        public bool HasEmptyStartDateTime => EmptyStart?.Scheduled != null;
        /// <summary>
        /// Replaced as a whole; a new list shows only after PropertiesChanged.
        /// </summary>
        public IList<StopViewModel> Stops { get; set; } = new List<StopViewModel>();
        public ObservableCollection<NotesResponse.Note> Notes { get; } = new ObservableCollection<NotesResponse.Note>();
        public ObservableCollection<string> OrderAttributes { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Reads the collection's count but is not raised when the collection changes; it updates
        /// on the next PropertiesChanged.
        /// </summary>
        public bool HasOrderAttributes => OrderAttributes.Count > 0;

        public void PropertiesChanged() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
