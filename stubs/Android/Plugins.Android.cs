// Stand-in for the Android parts of two plugins: Plugin.CurrentActivity (the activity in front) and
// the Branch SDK's BranchAndroid (the portable part is in stubs/Services). BranchAndroid keeps the
// session handler; when the activity gets an intent whose data is a link, it builds a
// BranchUniversalObject whose custom metadata are the link's query parameters and, on the main
// looper as the SDK does once its session opens, hands it to InitSessionComplete.
using System;
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public class CurrentActivityImplementation
    {
        public Activity Activity { get; set; }
    }
}

namespace BranchXamarinSDK
{
    public static class BranchAndroid
    {
        static IBranchBUOSessionInterface s_callback;

        public static void Init(Activity activity, string branchKey, IBranchBUOSessionInterface callback)
        {
            s_callback = callback;
            activity.IntentSet += OpenLink;
            OpenLink(activity.Intent);
        }

        static void OpenLink(Intent intent)
        {
            if (intent?.Data == null || !Uri.TryCreate(intent.Data.ToString(), UriKind.Absolute, out var link))
                return;
            var buo = new BranchUniversalObject();
            foreach (var parameter in link.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = parameter.Split('=', 2);
                buo.metadata.AddCustomMetadata(Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
            }
            var callback = s_callback;
            new Handler(Looper.MainLooper).Post(() => callback.InitSessionComplete(buo, new BranchLinkProperties()));
        }
    }
}
