/*
 * Starts a service of type T with optional extras, using StartForegroundService on API 26 and
 * later and StartService below that. On the newer path, the started service must call
 * StartForeground promptly, as PositionUpdateService does.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace SyreRix.Droid.Services.Extensions
{
    public static class ContextExtensions
    {
        public static void StartForegroundServiceCompat<T>(this Context context, Bundle args = null)
            where T : Service
        {
            var intent = new Intent(context, typeof(T));

            if (args is {})
            {
                intent.PutExtras(args);
            }

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                context.StartForegroundService(intent);
                return;
            }

            context.StartService(intent);
        }
    }
}
