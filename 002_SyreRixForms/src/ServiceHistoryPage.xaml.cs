/*
 * Displays one service history entry bound to the given view model, showing the note frame only
 * when the status note has text.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using static SharedKernel.DriverProfileService.DriverServiceHistoryResponse;

namespace SyreRix.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceHistoryPage : ContentPage
    {
        public ServiceHistoryPage(ViewModelServiceHistory serviceHistory)
        {
            // Must run before NoteFrame is used below, since it builds the XAML-named elements.
            InitializeComponent();

            BindingContext = serviceHistory;

            // Null, empty or whitespace-only notes keep the frame hidden.
            NoteFrame.IsVisible = !string.IsNullOrWhiteSpace(serviceHistory.StatusNote);
        }
    }
}
