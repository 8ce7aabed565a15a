// Stand-in for the Firebase Cloud Messaging binding for Android (namespace Firebase.Messaging),
// which no registry here serves: the messaging service base class and the message's data, and
// Android's part of a push: FirebaseMessaging.Deliver / DeliverToken create the app's messaging
// service and hand it the message or the new token on a worker thread, as Android does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase.Messaging
{
    public abstract class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public sealed override IBinder OnBind(Intent intent) => null;
    }

    public class RemoteMessage
    {
        public RemoteMessage(IDictionary<string, string> data) => Data = data;

        public IDictionary<string, string> Data { get; }
    }

    /// <summary>What Android does when a push or a new registration token arrives for the app.</summary>
    public static class FirebaseMessaging
    {
        public static void Deliver(IDictionary<string, string> data) => Run(s => s.OnMessageReceived(new RemoteMessage(data)));

        public static void DeliverToken(string token) => Run(s => s.OnNewToken(token));

        /// <summary>
        /// Creates the app's messaging service and calls it off the main thread; the caller waits
        /// until it returns.
        /// </summary>
        static void Run(Action<FirebaseMessagingService> call) => Task.Run(() =>
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == typeof(FirebaseMessagingService).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .Single(t => t.IsSubclassOf(typeof(FirebaseMessagingService)));
            call((FirebaseMessagingService)Activator.CreateInstance(type));
        }).Wait();
    }
}
