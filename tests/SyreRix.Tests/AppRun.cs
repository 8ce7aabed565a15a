using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using SharedKernel.GlobalModels;
using SyreRix.Droid;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.SharedKernel.Services;
using TmsStub;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace SyreRix.Tests
{
    /// <summary>
    /// Starts the program as Android does (an Application context over a fresh data folder,
    /// MainActivity created with its Intent and OnCreate called on the main looper) against the TMS
    /// stand-in on a free loopback port, and answers dialogs as a user would.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        static readonly Looper MainLooper = StartMainLooper();

        public TmsServer Tms { get; }
        public Android.App.Application Context { get; private set; }
        public MainActivity Activity { get; private set; }
        /// <summary>Every alert, prompt and action sheet shown, as "Title: Message".</summary>
        public List<string> Dialogs { get; } = new List<string>();
        readonly ConcurrentQueue<string> _answers = new ConcurrentQueue<string>();
        readonly object _subscriber = new object();

        AppRun(TmsServer tms) => Tms = tms;

        /// <summary>
        /// activated: a JWT from the stand-in and its HomeUrl are stored before the start, as an
        /// earlier activation leaves them. before: runs after the context exists, before OnCreate.
        /// </summary>
        public static AppRun Start(bool activated = true, string link = null, Action<AppRun> before = null, bool waitForHome = true)
        {
            var run = new AppRun(TmsServer.Start(0));
            run.OnMain(() =>
            {
                ResetStatics();
                run.Context = new Android.App.Application(Path.Combine(Path.GetTempPath(), "syrerix-tests", Guid.NewGuid().ToString("N")));
                if (activated)
                {
                    var storage = new StorageServiceImplementation();
                    storage.Set(ApplicationProperties.Jwt, run.Tms.State.IssueJwt());
                    storage.Set(ApplicationProperties.HomeUrl, run.Tms.BaseUrl + "/");
                }
                before?.Invoke(run);
                run.Activity = new MainActivity();
                run.Activity.PerformCreate(link == null
                    ? new Intent(run.Context, typeof(MainActivity))
                    : new Intent(Intent.ActionView, Android.Net.Uri.Parse(link)));
                run.SubscribeDialogs();
            });
            if (activated && waitForHome)
                run.WaitFor(() => run.Shown is TabbedPage || run.CurrentPage is TabbedPage);
            return run;
        }

        static Looper StartMainLooper()
        {
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Looper.PrepareMainLooper();
                ready.Set();
                Looper.Loop();
            }) { IsBackground = true, Name = "main" }.Start();
            ready.Wait();
            return Looper.MainLooper;
        }

        /// <summary>Each run starts as a fresh process would: no cached services, subscribers or home.</summary>
        static void ResetStatics()
        {
            // DependencyService scans the Dependency attributes again and creates new instances.
            ((System.Collections.IDictionary)Field("DependencyImplementations")).Clear();
            ((System.Collections.IList)Field("DependencyTypes")).Clear();
            typeof(DependencyService).GetField("s_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            HomeEntryService.Data = null;
            HomeEntryService.LastUpdated = DateTime.MinValue;
        }

        static object Field(string name) =>
            typeof(DependencyService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Queues the answer to the next dialog: a button's text, or a prompt's input.</summary>
        public AppRun Answer(string answer)
        {
            _answers.Enqueue(answer);
            return this;
        }

        void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(_subscriber, "Xamarin.SendAlert", (p, a) =>
            {
                Dialogs.Add($"{a.Title}: {a.Message}");
                if (_answers.TryDequeue(out var answer))
                    a.SetResult(answer == a.Accept);
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(_subscriber, "Xamarin.SendPrompt", (p, a) =>
            {
                Dialogs.Add($"{a.Title}: {a.Message}");
                if (_answers.TryDequeue(out var answer))
                    a.SetResult(answer);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(_subscriber, "Xamarin.ShowActionSheet", (p, a) =>
            {
                Dialogs.Add($"{a.Title}: {string.Join(" | ", a.Buttons)}");
                if (_answers.TryDequeue(out var answer))
                    a.SetResult(answer);
            });
        }

        public void OnMain(Action action) => OnMain<object>(() => { action(); return null; });

        public T OnMain<T>(Func<T> func)
        {
            // Already on the main thread (a WaitFor condition calling Texts or Find): run it here.
            if (MainLooper.IsCurrentThread)
                return func();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                new Handler(MainLooper).Post(() =>
                {
                    try { result = func(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                if (!done.Wait(TimeSpan.FromSeconds(30)))
                    throw new TimeoutException("The main thread is blocked.");
            }
            if (error != null)
                throw new InvalidOperationException("On the main thread: " + error.Message, error);
            return result;
        }

        /// <summary>Counts the property changes the source raises off the main thread, where Android lets no view be touched.</summary>
        public static Func<int> ChangesOffMain(System.ComponentModel.INotifyPropertyChanged source)
        {
            var count = 0;
            source.PropertyChanged += (s, e) => { if (!MainLooper.IsCurrentThread) Interlocked.Increment(ref count); };
            return () => count;
        }

        /// <summary>Runs the action as on a device set to that culture (its decimal separator, for one).</summary>
        public static void InCulture(string name, Action action)
        {
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        /// <summary>Polls the condition on the main thread until it holds, as a user waits for the screen.</summary>
        public void WaitFor(Func<bool> condition, int seconds = 15, string what = null)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!OnMain(condition))
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Waited for " + (what ?? "the screen") + "; showing " + OnMain(() => Shown?.GetType().Name) + "; dialogs: " + string.Join(" / ", Dialogs));
                Thread.Sleep(50);
            }
        }

        /// <summary>Waits until a dialog containing the text has been shown.</summary>
        public void WaitForDialog(string text, int seconds = 15) =>
            WaitFor(() => Dialogs.ToArray().Any(d => d.Contains(text)), seconds, "a dialog with \"" + text + "\"");

        /// <summary>The application's main page.</summary>
        public Page CurrentPage => Xamarin.Forms.Application.Current?.MainPage;

        /// <summary>The page on screen: the main page followed through tabs and navigation stacks.</summary>
        public Page Shown
        {
            get
            {
                var page = CurrentPage;
                while (page is IPageContainer<Page> container && container.CurrentPage != null)
                    page = container.CurrentPage;
                return page;
            }
        }

        /// <summary>The main tabs, when shown.</summary>
        public TabbedPage Tabs => CurrentPage as TabbedPage;

        /// <summary>Selects the tab with the title and returns its root page.</summary>
        public Page SelectTab(string title)
        {
            return OnMain(() =>
            {
                var tab = Tabs.Children.First(c => c.Title == title);
                Tabs.CurrentPage = tab;
                return ((NavigationPage)tab).RootPage;
            });
        }

        /// <summary>The texts of the visible labels and buttons of the shown page (or of the element).</summary>
        public List<string> Texts(Element element = null) => OnMain(() =>
        {
            var texts = new List<string>();
            Collect(element ?? Shown, texts);
            return texts;
        });

        static void Collect(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            if (element is Label label && (label.Text ?? label.FormattedText?.ToString()) is string text && text.Length > 0)
                texts.Add(text);
            if (element is Button button && !string.IsNullOrEmpty(button.Text))
                texts.Add(button.Text);
            foreach (var child in element.LogicalChildren)
                Collect(child, texts);
        }

        /// <summary>All descendants of the shown page (or of the element) of a type.</summary>
        public List<T> Find<T>(Element element = null) where T : Element => OnMain(() =>
        {
            var found = new List<T>();
            void Walk(Element e)
            {
                if (e is T t) found.Add(t);
                foreach (var child in e.LogicalChildren) Walk(child);
            }
            Walk(element ?? Shown);
            return found;
        });

        /// <summary>Taps the visible button with the text, as a user does.</summary>
        public void Tap(string buttonText, Element element = null) => OnMain(() =>
            ((IButtonController)Find<Button>(element).First(b => b.Text == buttonText && b.IsVisible)).SendClicked());

        /// <summary>Activates the toolbar item with the text on the shown page.</summary>
        public void TapToolbar(string text) => OnMain(() =>
            ((IMenuItemController)Shown.ToolbarItems.First(t => t.Text == text)).Activate());

        /// <summary>Runs the tap gestures of the view, as a tap on it does.</summary>
        public void TapView(View view) => OnMain(() =>
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
        });

        public void Dispose()
        {
            OnMain(() =>
            {
                MessagingCenter.Unsubscribe<Page, AlertArguments>(_subscriber, "Xamarin.SendAlert");
                MessagingCenter.Unsubscribe<Page, PromptArguments>(_subscriber, "Xamarin.SendPrompt");
                MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(_subscriber, "Xamarin.ShowActionSheet");
                foreach (var service in Context.RunningServices.Values.ToList())
                    service.StopSelf();
            });
            Tms.Dispose();
        }
    }
}
