// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android and FormsMaps): no
// native views are drawn. Forms.Init gives Xamarin.Forms its platform services (the main looper,
// timers, "Android"), the device info and the system resources, and registers the renderers that
// ExportRenderer names. LoadApplication sends Appearing/Disappearing to the page that shows or hides
// (MainPage set, tab changed, page pushed or popped), as Android's renderers do, and prints each page
// that appears (title, tabs, toolbar items, the texts of its labels and buttons): that print is the
// screen. Alerts, prompts and action sheets are printed and left for a run or test to answer through
// the arguments of Xamarin.Forms' own messages, as a user would.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Widget;
using Xamarin.Forms.Internals;
using AColor = Android.Graphics.Color;

namespace Xamarin.Forms
{
    /// <summary>
    /// Forms.Init installs the services that Screen and the renderers use. Screen hooks each page
    /// once, through a weak table. It then follows MainPage changes, pushes, pops and tab changes,
    /// but only while that page is on screen.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        static string[] s_flags = new string[0];

        public static void SetFlags(params string[] flags) => s_flags = flags;

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices(activity);
            Device.Info = new Platform.Android.AndroidDeviceInfo(activity.Resources.DisplayMetrics);
            // Always Phone here, where Xamarin.Forms on Android picks Tablet on wide screens.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(s_flags);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            Platform.Android.Screen.SubscribeDialogs();
        }
    }
}

namespace Xamarin
{
    public static class FormsMaps
    {
        /// <summary>The map renderers would be registered here; the maps are not drawn.</summary>
        public static void Init(global::Android.App.Activity activity, Bundle bundle)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        public static int ToolbarResource { get; set; }
        public static int TabLayoutResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Application.SetCurrentApplication(application);
            Screen.Show(application);
            // Android calls OnStart right after OnCreate, and the activity then starts the app.
            new Handler(Looper.MainLooper).Post(application.SendStart);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            // oldElement is ignored, so these args have no OldElement, unlike Xamarin.Forms' own.
            NewElement = newElement;
        }

        public TElement NewElement { get; }
    }

    /// <summary>A Label shown as a TextView.</summary>
    public class LabelRenderer : IRegisterable
    {
        public LabelRenderer(Context context) => Context = context;

        protected Context Context { get; }
        public Label Element { get; private set; }
        public TextView Control { get; private set; }

        public void SetElement(VisualElement element)
        {
            var oldElement = Element;
            if (oldElement != null)
                oldElement.PropertyChanged -= OnElementPropertyChanged;
            Element = (Label)element;
            Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<Label>(oldElement, Element));
        }

        protected void SetNativeControl(TextView control) => Control = control;

        protected virtual void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null)
                SetNativeControl(new TextView(Context));
            // Only Text reaches the TextView, on set and on change, where Xamarin.Forms' renderer
            // also applies color, font, alignment and more.
            Control.Text = e.NewElement?.Text;
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Label.TextProperty.PropertyName)
                Control.Text = Element.Text;
        }
    }

    public static class ColorExtensions
    {
        public static AColor ToAndroid(this Color self) =>
            new AColor((byte)(byte.MaxValue * self.R), (byte)(byte.MaxValue * self.G), (byte)(byte.MaxValue * self.B), (byte)(byte.MaxValue * self.A));
    }

    class AndroidPlatformServices : IPlatformServices
    {
        readonly Context _context;

        public AndroidPlatformServices(Context context) => _context = context;

        static Handler Main => new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;
        /// <summary>
        /// Always Light here, where Android reports the system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Main.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        /// <summary>Android's sizes in sp.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType) ? 18 : 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// Throws here, where Xamarin.Forms on Android gives isolated storage for its download
        /// cache.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No image cache here.");

        /// <summary>Android opens the link with an ACTION_VIEW intent, recorded by the context.</summary>
        public void OpenUriAction(Uri uri) => _context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            void Tick()
            {
                if (callback())
                    Main.PostDelayed(Tick, (long)interval.TotalMilliseconds);
            }
            Main.PostDelayed(Tick, (long)interval.TotalMilliseconds);
        }

        public void QuitApplication() => Looper.MainLooper.Quit();

        /// <summary>Nothing is drawn, so native views take no room.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    /// <summary>Animation frames at 60 per second on the main looper.</summary>
    class LooperTicker : Ticker
    {
        int _generation;

        protected override void EnableTimer()
        {
            var generation = ++_generation;
            void Tick()
            {
                if (generation != _generation)
                    return;
                SendSignals(-1);
                new Handler(Looper.MainLooper).PostDelayed(Tick, 16);
            }
            new Handler(Looper.MainLooper).Post(Tick);
        }

        protected override void DisableTimer() => ++_generation;
    }

    class AndroidDeviceInfo : DeviceInfo
    {
        readonly global::Android.Util.DisplayMetrics _metrics;

        public AndroidDeviceInfo(global::Android.Util.DisplayMetrics metrics)
        {
            _metrics = metrics;
            // Fixed at Portrait here, where on Android the orientation follows the device's
            // configuration.
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(_metrics.WidthPixels, _metrics.HeightPixels);
        public override Size ScaledScreenSize => new Size(_metrics.WidthPixels / _metrics.Density, _metrics.HeightPixels / _metrics.Density);
        public override double ScalingFactor => _metrics.Density;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty here, so no system styles are defined, where Android's provider fills them from
        /// the platform's text appearances.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Which page shows, its Appearing/Disappearing, and its print.</summary>
    static class Screen
    {
        static readonly object Subscriber = new object();
        static readonly ConditionalWeakTable<Page, object> Hooked = new ConditionalWeakTable<Page, object>();

        public static void SubscribeDialogs()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(Subscriber, "Xamarin.SendAlert");
            MessagingCenter.Unsubscribe<Page, PromptArguments>(Subscriber, "Xamarin.SendPrompt");
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(Subscriber, "Xamarin.ShowActionSheet");
            MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, "Xamarin.SendAlert",
                (page, a) => Console.WriteLine($"[Alert] {a.Title}: {a.Message} [{Buttons(a.Accept, a.Cancel)}]"));
            MessagingCenter.Subscribe<Page, PromptArguments>(Subscriber, "Xamarin.SendPrompt",
                (page, a) => Console.WriteLine($"[Prompt] {a.Title}: {a.Message} ({a.InitialValue}) [{Buttons(a.Accept, a.Cancel)}]"));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, "Xamarin.ShowActionSheet",
                (page, a) => Console.WriteLine($"[ActionSheet] {a.Title}: [{Buttons(a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).ToArray())}]"));
        }

        static string Buttons(params string[] buttons) => string.Join(" | ", buttons.Where(b => b != null));

        public static void Show(Application application)
        {
            application.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    application.MainPage?.SendDisappearing();
            };
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Appear(application.MainPage);
            };
            Appear(application.MainPage);
        }

        static bool IsShown(Page page)
        {
            for (var p = Application.Current?.MainPage; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                if (p == page)
                    return true;
            return false;
        }

        static void Appear(Page page)
        {
            if (page == null)
                return;
            var shown = page;
            for (var p = page; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
            {
                Hook(p);
                p.IsPlatformEnabled = true;
                shown = p;
            }
            page.SendAppearing();
            Print(page, shown);
        }

        static void Hook(Page page)
        {
            if (Hooked.TryGetValue(page, out _))
                return;
            Hooked.Add(page, null);
            if (page is NavigationPage navigation)
            {
                navigation.Pushed += (s, e) =>
                {
                    var stack = navigation.Navigation.NavigationStack;
                    if (!IsShown(navigation))
                        return;
                    if (stack.Count > 1)
                        stack[stack.Count - 2].SendDisappearing();
                    Appear(e.Page);
                };
                navigation.Popped += (s, e) => Reappear(navigation, new[] { e.Page });
                navigation.PoppedToRoot += (s, e) => Reappear(navigation, ((PoppedToRootEventArgs)e).PoppedPages);
            }
            if (page is TabbedPage tabs)
            {
                tabs.PropertyChanging += (s, e) =>
                {
                    if (e.PropertyName == nameof(TabbedPage.CurrentPage) && IsShown(tabs))
                        tabs.CurrentPage?.SendDisappearing();
                };
                tabs.CurrentPageChanged += (s, e) =>
                {
                    if (IsShown(tabs))
                        Appear(tabs.CurrentPage);
                };
            }
        }

        static void Reappear(NavigationPage navigation, IEnumerable<Page> popped)
        {
            if (!IsShown(navigation))
                return;
            foreach (var page in popped)
                page.SendDisappearing();
            Appear(navigation.CurrentPage);
        }

        static void Print(Page page, Page shown)
        {
            var lines = new List<string>();
            for (var p = page; p != null; p = (p as IPageContainer<Page>)?.CurrentPage)
                if (p is TabbedPage tabs)
                    lines.Add("tabs: " + string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? $"*{c.Title}*" : c.Title)));
            if (shown.ToolbarItems.Count > 0)
                lines.Add("toolbar: " + string.Join(" | ", shown.ToolbarItems.Select(t => t.Text)));
            Walk(shown, lines);
            Console.WriteLine($"[Screen] {shown.GetType().Name} \"{shown.Title}\"" + string.Concat(lines.Select(l => Environment.NewLine + "  " + l.Replace("\n", "\n  "))));
        }

        static void Walk(Element element, List<string> lines)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is Label label && !string.IsNullOrEmpty(label.Text ?? label.FormattedText?.ToString()))
                lines.Add(label.Text ?? label.FormattedText.ToString());
            if (element is Button button && !string.IsNullOrEmpty(button.Text))
                lines.Add($"[{button.Text}]");
            foreach (var child in element.LogicalChildren)
                Walk(child, lines);
        }
    }
}
