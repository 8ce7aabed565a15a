/*
 * Runs a foreground service that sends the device's position every five minutes and responds to
 * its notification buttons. OnCreate creates the notification channel, a handler thread and a
 * runnable that first reschedules itself, then builds a fresh service graph and sends one update
 * while holding a partial wake lock. OnStartCommand branches on the intent action: stop checks
 * whether tracking may be disabled, send posts one update and shows the result, and anything else
 * shows the ongoing notification and schedules the first run. OnDestroy releases the lock, drops
 * pending runs and quits the thread.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Serilog;
using Xamarin.Forms;
using SyreRix.Droid.Services.DatabaseServices;
using SyreRix.Droid.Services.DependencyServices;
using SyreRix.Droid.Services.Extensions;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;

namespace SyreRix.Droid.Services.Location
{
    /// <summary>
    /// The location foreground type goes into the generated manifest entry and declares that this
    /// foreground service uses location.
    /// </summary>
    [Service(ForegroundServiceType = Android.Content.PM.ForegroundService.TypeLocation)]
    public class PositionUpdateService : Service
    {
        /// <summary>
        /// Channel ID, name and description share one string; ChannelId is also passed to
        /// SetChannelId on API 26 and later.
        /// </summary>
        public const string ChannelId = "com.syrerix.circlemobile";
        public const string ChannelName = "com.syrerix.circlemobile";
        public const string ChannelDescription = "com.syrerix.circlemobile";

        /// <summary>
        /// These actions route OnStartCommand; the notification buttons send intents carrying them.
        /// </summary>
        public const string ActionStopService = "StopTracking";
        public const string ActionSendPosition = "SendPosition";

        /// <summary>
        /// The same ID is used by StartForeground and by the Cancel call in OnDestroy.
        /// </summary>
        public const int ServiceRunningNotificationID = 10000;
        public const string ActionMainActivity = "com.syrerix.circlemobile.MainActivity";
        /// <summary>
        /// 5 * 60 * 1000 = 300000 ms, shown in the notification as 300000 / 1000 / 60 = 5 minutes.
        /// </summary>
        public const long DelayBetweenPositionUpdateMilliseconds = 5 * 60 * 1000;

        private Handler _handler;
        private Action _runnable;
        private HandlerThread _handlerThread;
        private PowerManager.WakeLock _wakeLock;

        public override void OnCreate()
        {
            CreateNotificationChannel();
            Log.Logger.Debug("LocationJobService:OnCreate");
            // Runs are posted to this thread's looper, so scheduled sends stay off the main
            // thread.
            _handlerThread = new HandlerThread("LocationJobServiceThread") { Daemon = true };
            _handlerThread.Start();
            _handler = new Handler(_handlerThread.Looper);

            // An async lambda assigned to Action runs as async void: the handler thread is freed
            // at the first await, and the rest continues on the thread pool because of
            // ConfigureAwait(false).
            _runnable = async () =>
            {
                try
                {
                    // Rescheduling before the work keeps the cycle going even if this send throws.
                    _handler.PostDelayed(_runnable, DelayBetweenPositionUpdateMilliseconds);

                    var powerManager = (PowerManager)GetSystemService(Context.PowerService);
                    // Partial wake lock keeps the CPU running during the send; released when the
                    // send is done, or in OnDestroy if the service stops during it.
                    _wakeLock = powerManager.NewWakeLock(WakeLockFlags.Partial, PackageName);
                    _wakeLock.Acquire();

                    Log.Logger.Debug("LocationJobService:Run");

                    // Each run builds its own service instances instead of resolving them from
                    // DependencyService, as the OnStartCommand branches do.
                    var logManager = new LoggingServiceManager();
                    var storage = new StorageServiceImplementation();
                    var permissionsService = PermissionsService.Factory(logManager);
                    var databaseAccess = new DatabaseAccess();
                    var httpClientFactory = BradeTixHttpClientFactory.Factory(databaseAccess,
                        logManager,
                        storage,
                        new Xamarin.Android.Net.AndroidClientHandler());
                    var messageService = MessageService.Factory(logManager);
                    var networkCarrierService = new NetworkCarrierImplementation();
                    var locationService = LocationService.Factory(logManager, permissionsService);
                    var trackingService = Tracking.Factory(storage, httpClientFactory);
                    var homeService = HomeEntryService.Factory(storage,
                        networkCarrierService,
                        httpClientFactory,
                        locationService,
                        permissionsService,
                        trackingService,
                        databaseAccess,
                        logManager);
                    var positionService = PositionService.Factory(locationService,
                        storage,
                        httpClientFactory,
                        messageService,
                        homeService,
                        databaseAccess,
                        trackingService,
                        logManager);

                    // No error dialog is requested because the send runs in the background.
                    var fetchHomeOptions = new FetchHomeOptions() { ShowErrorDialog = false };
                    await positionService.SendPositionUpdate(fetchHomeOptions).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    UnhandledExceptionHandler.LogException(exception);
                }
                finally
                {
                    // Nulling the field stops OnDestroy from releasing the same lock a second
                    // time.
                    _wakeLock?.Release();
                    _wakeLock = null;
                }
            };

            base.OnCreate();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Log.Logger.Debug("LocationJobService:OnStartCommand");

            // A sticky restart delivers a null intent, which matches neither action and falls
            // through to the start branch, so scheduling resumes.
            if (intent?.Action == ActionStopService)
            {
                Log.Logger.Debug("LocationJobService:OnStartCommand:Stop");

                var trackingService = Xamarin.Forms.DependencyService.Get<ITracking>();
                var homeService = Xamarin.Forms.DependencyService.Get<IHomeService>();
                // Task.Run keeps FetchHome off the main thread's context so the blocking wait
                // cannot deadlock on it, but OnStartCommand still blocks until it returns.
                var homeViewModel = Task.Run(() => homeService.FetchHome()).GetAwaiter().GetResult();
                var canDisableAllTracking = trackingService.CanDisableAllTracking(homeViewModel);
                
                // If disabling is not allowed, the service keeps running and only the dialog is
                // shown.
                if (canDisableAllTracking)
                {
                    trackingService.DisableTrackingOnDevice(homeViewModel);

                    // StopForeground(true) removes the notification, and StopSelf leads to
                    // OnDestroy, which cancels the schedule.
                    StopForeground(true);
                    StopSelf();
                }
                else
                {
                    var dialogService = Xamarin.Forms.DependencyService.Get<IDialogService>();
                    dialogService.Show("Dispatch has not allowed you to disable tracking. Please contact Dispatch to have this setting enabled.");
                }
            }
            else if (intent?.Action == ActionSendPosition)
            {
                Log.Logger.Debug("LocationJobService:OnStartCommand:SendPosition");

                // The send runs in the background without being awaited; the dialog is marshalled
                // to the main thread because UI calls must run there.
                Task.Run(async () =>
                {
                    try
                    {
                        var positionService = Xamarin.Forms.DependencyService.Get<IPositionService>();
                        var positionResult = await positionService.SendPositionUpdate(new FetchHomeOptions() { ShowErrorDialog = false });

                        var dialogService = Xamarin.Forms.DependencyService.Get<IDialogService>();

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            dialogService.Show(positionService.GetResultMessage(positionResult));
                        });
                    }
                    catch (Exception exception)
                    {
                        UnhandledExceptionHandler.LogException(exception);
                    }
                });
            }
            else
            {
                Log.Logger.Debug("LocationJobService:OnStartCommand:Start");

                // Integer division on the long: 300000 / 1000 / 60 = 5.
                var automaticPositionUpdateMinutes = DelayBetweenPositionUpdateMilliseconds / 1000 / 60;

                Notification.Builder builder = new Notification.Builder(this)
                .SetContentTitle($"Automatic position update occurring every {automaticPositionUpdateMinutes} minutes")
                .SetSmallIcon(Resource.Mipmap.ic_fulllogo)
                .SetContentIntent(BuildIntentToShowMainActivity())
                .AddAction(BuildSendPositionAction())
                .AddAction(BuildStopServiceAction())
                .SetOngoing(true);
                // Channels, and the setter, exist from API 26 (see CreateNotificationChannel).
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    builder.SetChannelId(ChannelId);
                }

                Notification notification = builder.Build();
                // This must follow a StartForegroundServiceCompat start promptly on API 26 and
                // later, or the system stops the app.
                StartForeground(ServiceRunningNotificationID, notification);
                // The first automatic send happens one full delay after start, not immediately.
                _handler.PostDelayed(_runnable, DelayBetweenPositionUpdateMilliseconds);
            }
            // Sticky asks the system to recreate the service after it is killed, redelivering a
            // null intent.
            return StartCommandResult.Sticky;
        }

        private Notification.Action BuildStopServiceAction()
        {
            var stopServiceIntent = new Intent(this, GetType());
            stopServiceIntent.SetAction(ActionStopService);
            // Both button intents use request code 0, but their actions differ, so Android keeps
            // them as separate pending intents.
            var stopServicePendingIntent = PendingIntent.GetService(this, 0, stopServiceIntent, 0);

            return new Notification.Action.Builder(Android.Resource.Drawable.IcMenuMyLocation, "Stop Tracking", stopServicePendingIntent).Build();
        }

        private Notification.Action BuildSendPositionAction()
        {
            var sendPositionIntent = new Intent(this, GetType());
            sendPositionIntent.SetAction(ActionSendPosition);
            var sendPositionPendingIntent = PendingIntent.GetService(this, 0, sendPositionIntent, 0);

            return new Notification.Action.Builder(Android.Resource.Drawable.IcMenuMyLocation, "Send Position Update", sendPositionPendingIntent).Build();
        }

        /// <summary>
        /// Returning null means the service can only be started, not bound.
        /// </summary>
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        /// <summary>
        /// Releases the wake lock, removes pending runs and quits the handler thread so no update
        /// fires after the service is gone.
        /// </summary>
        public override void OnDestroy()
        {
            Log.Logger.Debug("LocationJobService:OnDestroy");
            if (_wakeLock != null)
            {
                _wakeLock.Release();
                _wakeLock = null;
            }
            // This removes the queued next run; a send already in progress still finishes its
            // async work.
            _handler.RemoveCallbacks(_runnable);
            // Quitting the looper ends the thread, and later posts to the handler are not run.
            _handlerThread.Quit();
            var manager = (NotificationManager)GetSystemService(NotificationService);
            manager.Cancel(ServiceRunningNotificationID);
            base.OnDestroy();
        }

        private PendingIntent BuildIntentToShowMainActivity()
        {
            var notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetAction(ActionMainActivity);
            // UpdateCurrent keeps one pending intent for this identity and replaces its extras
            // with the new intent's.
            return PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);
        }

        private void CreateNotificationChannel()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                // Notification channels are new in API 26 (and not a part of the
                // support library). There is no need to create a notification
                // channel on older versions of Android.
                return;
            }

            // Creating the channel on every OnCreate is harmless, because an existing channel with
            // the same ID is not recreated.
            var channel = new NotificationChannel(ChannelId, ChannelName, NotificationImportance.Default)
            {
                Description = ChannelDescription
            };

            var notificationManager = (NotificationManager) GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
    }
}
