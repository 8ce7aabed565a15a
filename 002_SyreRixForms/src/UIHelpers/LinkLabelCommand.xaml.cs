/*
 * A reusable view that shows a text link and carries a command, both exposed as bindable
 * properties so a page can bind them. The constructor points the inner container's bindings at the
 * view itself, so its XAML reads Text and Command from here.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms.UIHelpers
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LinkLabelCommand : ContentView
    {
        /// <summary>
        /// The default binding mode is TwoWay, so a binding set without an explicit mode also
        /// writes changes back to its source.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text),
                typeof(string),
                typeof(LinkLabelCommand),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: (bindable, oldVal, newVal) =>
                {
                    ((LinkLabelCommand)bindable).Text = newVal?.ToString();
                });

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command),
                typeof(ICommand),
                typeof(LinkLabelCommand),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: (bindable, oldVal, newVal) =>
                {
                    ((LinkLabelCommand)bindable).Command = (ICommand)newVal;
                });

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }

            set
            {
                SetValue(TextProperty, value);
            }
        }

        public ICommand Command
        {
            get
            {
                return (ICommand)GetValue(CommandProperty);
            }

            set
            {
                SetValue(CommandProperty, value);
            }
        }

        public LinkLabelCommand()
        {
            InitializeComponent();
            // This must come after InitializeComponent, which creates LabelContainer. Setting it
            // on the container, not on the view, leaves the view's own BindingContext for the
            // page's bindings.
            LabelContainer.BindingContext = this;
        }
    }
}
