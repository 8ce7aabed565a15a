// Stand-in for Mono.Android's Android.App and Android.Content (the Android host is not here): an
// Application context over a private data folder (HOME and the documents folder point at it, so the
// personal folder is that folder), SharedPreferences kept in shared_prefs/NAME.xml there, services run
// on the main looper with their calls recorded, notifications, pending intents and wake locks
// recorded, and an AlertDialog that prints its title and text and lets a run or test press its buttons.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    public class Application : Context
    {
        /// <summary>The application context that Android hands every component.</summary>
        public static Context Context { get; private set; }

        internal static Application Current => (Application)Context;

        public Application(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            // The personal folder (what .NET reads as Documents) is the app's files folder on Android.
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DataDir);
            Context = this;
        }

        public string DataDir { get; }
        public Dictionary<Type, Service> RunningServices { get; } = new Dictionary<Type, Service>();
        public List<Intent> StartedActivities { get; } = new List<Intent>();
        internal readonly Dictionary<string, ISharedPreferences> Preferences = new Dictionary<string, ISharedPreferences>();
        internal readonly Dictionary<string, object> SystemServices = new Dictionary<string, object>
        {
            [PowerService] = new PowerManager(),
            [TelephonyService] = new Android.Telephony.TelephonyManager(),
            [NotificationService] = new NotificationManager(),
        };
        int _startId;

        /// <summary>Android creates the service once and hands it every start, on the main thread.</summary>
        internal void RunService(Intent intent) => new Handler(Looper.MainLooper).Post(() =>
        {
            if (!RunningServices.TryGetValue(intent.ComponentType, out var service))
            {
                RunningServices[intent.ComponentType] = service = (Service)Activator.CreateInstance(intent.ComponentType);
                service.OnCreate();
            }
            service.OnStartCommand(intent, 0, ++_startId);
        });

        internal void StopService(Service service) => new Handler(Looper.MainLooper).Post(() =>
        {
            if (RunningServices.Remove(service.GetType()))
                service.OnDestroy();
        });
    }

    public class Activity : ContextWrapper
    {
        Intent _intent;
        internal event Action<Intent> IntentSet;

        public Intent Intent
        {
            get => _intent;
            set { _intent = value; IntentSet?.Invoke(value); }
        }

        /// <summary>What Android does to start the activity: hand it its intent and call OnCreate.</summary>
        public void PerformCreate(Intent intent, Bundle savedInstanceState = null)
        {
            Intent = intent;
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }

    public abstract class Service : ContextWrapper
    {
        public Notification ForegroundNotification { get; private set; }
        int _foregroundId;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            _foregroundId = id;
            ForegroundNotification = notification;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
                ((NotificationManager)GetSystemService(NotificationService)).Cancel(_foregroundId);
            ForegroundNotification = null;
        }

        public void StopSelf() => Application.Current.StopService(this);
    }

    public enum StartCommandResult { Sticky = 1 }

    [Flags]
    public enum StartCommandFlags { }

    public enum NotificationImportance { Default = 3 }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    public class NotificationChannel
    {
        /// <summary>
        /// This stub drops the name and importance; Android's NotificationChannel keeps both and
        /// reports them through its getters.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }
        public string Description { get; set; }
    }

    public class NotificationManager
    {
        public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();
        public Dictionary<int, Notification> Notifications { get; } = new Dictionary<int, Notification>();
        public bool NotificationsEnabled { get; set; } = true;

        public bool AreNotificationsEnabled() => NotificationsEnabled;
        public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;
        public void Notify(int id, Notification notification) => Notifications[id] = notification;
        public void Cancel(int id) => Notifications.Remove(id);
    }

    public class Notification
    {
        public string ContentTitle { get; private set; }
        public string ChannelId { get; private set; }
        public List<Action> Actions { get; } = new List<Action>();

        public class Builder
        {
            readonly Notification _notification = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title) { _notification.ContentTitle = title; return this; }
            /// <summary>Throws below API 26, where the platform has no such method.</summary>
            public Builder SetChannelId(string channelId)
            {
                if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.O)
                    throw new MissingMethodException("Notification.Builder", "setChannelId");
                _notification.ChannelId = channelId;
                return this;
            }
            /// <summary>
            /// SetSmallIcon, SetContentIntent and SetOngoing only return the builder in this stub,
            /// whereas Android's builder stores each of them on the notification it builds.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder AddAction(Action action) { _notification.Actions.Add(action); return this; }
            public Builder SetOngoing(bool ongoing) => this;
            public Notification Build() => _notification;
        }

        public class Action
        {
            public string Title;
            public PendingIntent ActionIntent;

            public class Builder
            {
                readonly Action _action;

                public Builder(int icon, string title, PendingIntent intent)
                {
                    _action = new Action { Title = title, ActionIntent = intent };
                }

                public Action Build() => _action;
            }
        }
    }

    public class PendingIntent
    {
        readonly Context _context;
        readonly bool _isService;

        PendingIntent(Context context, Intent intent, bool isService)
        {
            _context = context;
            Intent = intent;
            _isService = isService;
        }

        public Intent Intent { get; }

        /// <summary>
        /// This stub ignores requestCode and flags, so every call gives a new PendingIntent.
        /// Android instead matches an existing one by intent and request code and applies flags
        /// such as UpdateCurrent to it.
        /// </summary>
        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, true);

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, false);

        /// <summary>What tapping the notification or its action does.</summary>
        public void Send()
        {
            if (_isService)
                _context.StartService(Intent);
            else
                _context.StartActivity(Intent);
        }
    }

    public class Dialog
    {
        public bool IsShowing { get; private set; }

        /// <summary>
        /// In this stub, Show only sets a flag, while Android's Dialog puts a window on screen.
        /// </summary>
        public virtual void Show() => IsShowing = true;

        public void Hide() => IsShowing = false;
    }

    public class AlertDialog : Dialog
    {
        /// <summary>Every dialog shown, newest last, so a run or test can press its buttons.</summary>
        public static List<AlertDialog> Shown { get; } = new List<AlertDialog>();

        readonly Dictionary<string, EventHandler<DialogClickEventArgs>> _buttons = new Dictionary<string, EventHandler<DialogClickEventArgs>>();

        public string Title { get; private set; }
        public string Message { get; private set; }

        public void SetTitle(string title) => Title = title;
        public void SetMessage(string message) => Message = message;
        /// <summary>
        /// Both methods keep the handler under its button text, so two buttons with the same text
        /// replace each other in this stub. In Android, SetButton and SetButton2 fill separate
        /// positive and negative button slots.
        /// </summary>
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => _buttons[text] = handler;
        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler) => _buttons[text] = handler;

        public override void Show()
        {
            base.Show();
            lock (Shown)
                Shown.Add(this);
            Console.WriteLine($"[Dialog] {Title}: {Message} [{string.Join(" | ", _buttons.Keys)}]");
        }

        public void PerformClick(string buttonText) => _buttons[buttonText](this, new DialogClickEventArgs());

        public class Builder
        {
            public Builder(Context context)
            {
            }

            public AlertDialog Create() => new AlertDialog();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }

        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
        public ForegroundService ForegroundServiceType { get; set; }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string PowerService = "power";
        public const string TelephonyService = "phone";
        public const string NotificationService = "notification";

        static Android.App.Application App => Android.App.Application.Current;

        /// <summary>The package named in Properties/AndroidManifest.xml.</summary>
        public string PackageName => "com.syrerix.velratec";

        public Res.Resources Resources => new Res.Resources(GetType().Assembly);

        public string GetString(int resId) => Resources.GetString(resId);

        /// <summary>
        /// An unregistered name throws KeyNotFoundException in this stub, unlike Android, which
        /// returns null.
        /// </summary>
        public object GetSystemService(string name) => App.SystemServices[name];

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            lock (App.Preferences)
            {
                if (!App.Preferences.TryGetValue(name, out var preferences))
                    App.Preferences[name] = preferences = new SharedPreferences(Path.Combine(App.DataDir, "shared_prefs", name + ".xml"));
                return preferences;
            }
        }

        public void StartService(Intent service) => App.RunService(service);

        /// <summary>
        /// This behaves the same as StartService here. Android also expects the service to call
        /// StartForeground soon after starting, and otherwise stops it and reports the app as not
        /// responding.
        /// </summary>
        public void StartForegroundService(Intent service) => App.RunService(service);

        /// <summary>
        /// This stub only records the intent, while Android creates the activity and runs its
        /// lifecycle.
        /// </summary>
        public void StartActivity(Intent intent)
        {
            lock (App.StartedActivities)
                App.StartedActivities.Add(intent);
        }
    }

    public class ContextWrapper : Context
    {
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(Context packageContext, Type type) => ComponentType = type;

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>The component class the intent names.</summary>
        public Type ComponentType { get; }
        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        /// <summary>
        /// This stub drops the extras, while Android copies the bundle into the intent.
        /// </summary>
        public Intent PutExtras(Bundle extras) => this;
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
    }

    /// <summary>Android's file form: &lt;map&gt;&lt;string name="key"&gt;value&lt;/string&gt;...&lt;/map&gt;.</summary>
    class SharedPreferences : ISharedPreferences
    {
        readonly string _path;
        readonly Dictionary<string, string> _values;

        public SharedPreferences(string path)
        {
            _path = path;
            _values = File.Exists(path)
                ? XDocument.Load(path).Root.Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
                : new Dictionary<string, string>();
        }

        public string GetString(string key, string defValue)
        {
            lock (_values)
                return _values.TryGetValue(key, out var value) ? value : defValue;
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences _owner;
            readonly List<(string key, string value)> _changes = new List<(string, string)>();

            public Editor(SharedPreferences owner) => _owner = owner;

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                _changes.Add((key, value));
                return this;
            }

            public ISharedPreferencesEditor Remove(string key) => PutString(key, null);

            public bool Commit()
            {
                lock (_owner._values)
                {
                    foreach (var (key, value) in _changes)
                    {
                        if (value == null)
                            _owner._values.Remove(key);
                        else
                            _owner._values[key] = value;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(_owner._path));
                    new XElement("map", _owner._values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(_owner._path);
                }
                return true;
            }
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        readonly System.Reflection.Assembly _app;

        public Resources(System.Reflection.Assembly app) => _app = app;

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        /// <summary>
        /// The value under the name that the app's Resource.String field with this id has, in the
        /// Resources/values/strings.xml shipped beside the program.
        /// </summary>
        public string GetString(int id)
        {
            // In this stub, an unknown id or a name missing from strings.xml makes First throw
            // InvalidOperationException; Android throws Resources.NotFoundException instead.
            var name = _app.GetTypes().Where(t => t.FullName.EndsWith(".Resource+String"))
                .SelectMany(t => t.GetFields())
                .First(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == id).Name;
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", "strings.xml"))
                .Root.Elements("string").First(e => (string)e.Attribute("name") == name).Value;
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { SingleTask = 2 }

    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum Permission { }

    [Flags]
    public enum ForegroundService { TypeLocation = 8 }
}
