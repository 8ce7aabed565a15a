/*
 * Receives push messages and new registration tokens from Firebase and forwards both to the
 * INotificationService registered with the Xamarin.Forms DependencyService, logging each callback
 * at debug level.
 */
using System;
using Android.App;
using Firebase.Messaging;
using Serilog;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Helpers;

namespace SyreRix.Droid.Services.Notifications
{
    /// <summary>
    /// Started by Android for each push message and each new registration token; hands both to the
    /// registered notification service.
    /// </summary>
    [Service(Name = "com.syrerix.velratec.PushMessagingService", Exported = false)]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class PushMessagingService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            Log.Logger.Debug("PushMessagingService:OnNewToken");
            // There is no try here, so a failure while registering the token leaves this callback
            // as an exception.
            Xamarin.Forms.DependencyService.Get<INotificationService>().RegisterFirebaseToken(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            Log.Logger.Debug("PushMessagingService:OnMessageReceived");
            try
            {
                var notificationService = Xamarin.Forms.DependencyService.Get<INotificationService>();
                // The callback blocks until HandleNotification's task completes. Any exception,
                // including one from resolving the service, is caught and logged so that it does
                // not escape the messaging service.
                notificationService.HandleNotification(message.Data).GetAwaiter().GetResult();
            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.LogException(exception);
            }
        }
    }
}
