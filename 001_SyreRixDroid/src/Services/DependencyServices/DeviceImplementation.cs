/*
 * Reports through IDevice whether notifications are enabled for the app, asking Android's
 * NotificationManager again on every call.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using SyreRix.SharedKernel.Contracts;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.DeviceImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class DeviceImplementation : IDevice
    {
        /// <summary>
        /// Whether the user lets the app post notifications.
        /// </summary>
        public Task<bool> HasPushNotifications()
        {
            var notificationManager = (NotificationManager)Application.Context.GetSystemService(Context.NotificationService);
            // The check is synchronous, so its result is wrapped in an already completed task.
            return Task.FromResult(notificationManager.AreNotificationsEnabled());
        }
    }
}
