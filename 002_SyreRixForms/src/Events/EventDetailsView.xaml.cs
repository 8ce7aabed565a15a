/*
 * A collapsible section: tapping the heading shows or hides the details and turns the chevron to
 * match. It also exposes a two-way bindable Link, and property changes for that link are routed to
 * UpdateLink.
 */
using SyreRix.Core.Orders.Shared;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#nullable enable
namespace SyreRix.Forms.Events
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EventDetailsView : ContentView
    {
        /// <summary>
        /// Link defaults to null and binds two-way.
        /// </summary>
        public static readonly BindableProperty LinkProperty =
            BindableProperty.Create<EventDetailsView, SitemapLink?>(p => p.Link, null, BindingMode.TwoWay);

        public SitemapLink? Link
        {
            get => ((SitemapLink?)GetValue(LinkProperty));
            set => SetValue(LinkProperty, value);
        }

        public EventDetailsView()
        {
            InitializeComponent();

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += OnClickHandler;
            Heading.GestureRecognizers.Add(tapGestureRecognizer);
        }

        private void UpdateLink()
        {
        }

        public void OnClickHandler(object sender, EventArgs args)
        {
            // Each tap flips visibility, so repeated taps alternate between open and closed.
            Details.IsVisible = !Details.IsVisible;
            if (Details.IsVisible)
            {
                // The chevron is turned 180 degrees while open and set back to 0 when closed.
                Chevron.Rotation = 180;
            }
            else
            {
                Chevron.Rotation = 0;
            }
        }

        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            // Only changes to Link trigger UpdateLink; other properties pass straight through.
            if (propertyName == LinkProperty.PropertyName) UpdateLink();
        }
    }
}
