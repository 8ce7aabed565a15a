// Stand-in for the Expander control that Xamarin.Forms 5 no longer ships (it was the experimental
// Xamarin.Forms.Expander): a header and a content view, the content shown only while IsExpanded;
// tapping the header toggles it. Mapped into the Xamarin.Forms XAML namespace so `<Expander>` resolves.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://xamarin.com/schemas/2014/forms", "Xamarin.Forms")]

namespace Xamarin.Forms
{
    [ContentProperty(nameof(Content))]
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander),
            propertyChanged: (b, o, n) => ((Expander)b).Rebuild());

        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander),
            propertyChanged: (b, o, n) => ((Expander)b).Rebuild());

        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false,
            propertyChanged: (b, o, n) => ((Expander)b).UpdateContentVisibility());

        readonly TapGestureRecognizer _headerTap = new TapGestureRecognizer();

        public Expander()
        {
            Spacing = 0;
            _headerTap.Tapped += (s, e) => IsExpanded = !IsExpanded;
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        /// <summary>Measures the control again, for content whose size changed while shown.</summary>
        public void ForceUpdateSize() => InvalidateLayout();

        void Rebuild()
        {
            foreach (var child in Children)
                child.GestureRecognizers.Remove(_headerTap);
            Children.Clear();
            if (Header != null)
            {
                Header.GestureRecognizers.Add(_headerTap);
                Children.Add(Header);
            }
            if (Content != null)
                Children.Add(Content);
            UpdateContentVisibility();
        }

        void UpdateContentVisibility()
        {
            if (Content != null)
                Content.IsVisible = IsExpanded;
            InvalidateLayout();
        }
    }
}
