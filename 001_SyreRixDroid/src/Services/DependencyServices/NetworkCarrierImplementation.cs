/*
 * Returns the mobile network operator's name from Android's TelephonyManager. It uses the current
 * activity as context, falls back to the application context, and returns an empty string when
 * neither is available.
 */
using Android.Content;
using SyreRix.SharedKernel.Contracts;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.NetworkCarrierImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class NetworkCarrierImplementation : INetworkCarrier
    {
        public string GetNetworkCarrier()
        {
            var context = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity ?? Android.App.Application.Context;

            if (context is null)
            {
                return "";
            }

            var telephonyManager = (Android.Telephony.TelephonyManager)context.GetSystemService(Context.TelephonyService);
            return telephonyManager.NetworkOperatorName;
        }
    }
}
