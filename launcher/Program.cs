using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using SyreRix.Droid;

namespace SyreRix.Launcher
{
    /// <summary>
    /// Does Android's part in starting the app and no more: the application context over the app's
    /// data folder, MainActivity created with its intent and OnCreate called, then the main looper
    /// run until the process is stopped.
    /// Arguments: [data folder, default ./data] [link handed to the activity as a deep link].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Looper.PrepareMainLooper();
            var context = new Application(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "data"));
            var intent = args.Length > 1
                ? new Intent(Intent.ActionView, Android.Net.Uri.Parse(args[1]))
                : new Intent(context, typeof(MainActivity));
            new MainActivity().PerformCreate(intent);
            Looper.Loop();
        }
    }
}
