/*
 * Builds a stack of warning banners from current device and app state and swaps it in as the
 * view's content whenever a warning message arrives. Subscribe registers handlers for
 * "RenderWarning" from App and for "TrackingEnabled" and "TrackingDisabled" from Tracking; the
 * latter two first update the shared static WarningState.IsTracking and then rebuild.
 * RenderWarning queries location status, position failures, tracking, push notifications and
 * energy saver, and adds one row per problem. The "re-check" buttons run Refresh in the
 * background, which may request background location permission and then sends "RefreshHome"; it
 * does not rebuild the banners itself.
 */
using System;
using System.Threading.Tasks;
using SyreRix.iOS.Extensions;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Plugin.Permissions;
using SharedKernel.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.Forms.UIHelpers
{
    public class WarningView : ContentView
    {
        public void Subscribe()
        {
            // Each handler awaits its work inside an async lambda, and each subscription is keyed
            // on this instance, which lets Unsubscribe remove exactly these three.
            MessagingCenter.Subscribe<App>(this, "RenderWarning", async sender => { await RenderWarning(); });

            MessagingCenter.Subscribe<Tracking>(this, "TrackingEnabled", async sender => { await TrackingEnabled(); });

            MessagingCenter.Subscribe<Tracking>(this, "TrackingDisabled",
                async sender => { await TrackingDisabled(); });
        }

        public void Unsubscribe()
        {
            // The message names and sender types must match those used in Subscribe, or the
            // handlers stay registered.
            MessagingCenter.Unsubscribe<App>(this, "RenderWarning");
            MessagingCenter.Unsubscribe<Tracking>(this, "TrackingEnabled");
            MessagingCenter.Unsubscribe<Tracking>(this, "TrackingDisabled");
        }

        public async Task RenderWarning()
        {
            // Everything runs on the main thread because it creates views and assigns Content, and
            // the two awaited checks also complete inside this block.
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                var stackView = new StackLayout
                {
                    Orientation = StackOrientation.Vertical
                };

                // Each getter returns null when its condition is fine, which signals no row for
                // that check. Rows that are added always appear in this order: location, position,
                // tracking, notifications, energy saver.
                stackView.Children.AddIfNotNull(await GetLocationWarning());
                stackView.Children.AddIfNotNull(GetPositionWarning());
                stackView.Children.AddIfNotNull(GetTrackingWarning());
                stackView.Children.AddIfNotNull(await GetNotificationWarning());
                stackView.Children.AddIfNotNull(GetBatteryPowerSaverWarning());

                // A new stack replaces the old one wholesale, so banners for conditions that have
                // cleared disappear. When nothing is wrong, the content is an empty stack.
                Content = stackView;
            });
        }

        private async Task TrackingEnabled()
        {
            // The flag must be set before rendering, because GetTrackingWarning reads it to decide
            // whether to show its row.
            WarningState.IsTracking = true;
            await RenderWarning();
        }

        private async Task TrackingDisabled()
        {
            WarningState.IsTracking = false;
            await RenderWarning();
        }

        private async Task Refresh()
        {
            var locationService = DependencyService.Get<ILocationService>();
            var permissionsService = DependencyService.Get<IPermissionsService>();
            var messageService = DependencyService.Get<IMessageService>();
            var status = await locationService.GetLocationServicesStatus();

            // Only these two statuses lead to a permission request; for example,
            // LocationWhenInUseDenied skips the request and goes straight to sending
            // "RefreshHome".
            if (status == LocationServicesStatuses.LocationAlwaysDenied
                || status == LocationServicesStatuses.NotGrantedAlways)
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    // The permission request is made through InvokeOnMainThreadAsync so that it
                    // runs on the UI thread.
                    await permissionsService.RequestPermissions<LocationAlwaysPermission>();
                });

            // Sent whether or not a permission request was made.
            messageService.Send<WarningView>(this, "RefreshHome");
        }

        private async Task<string> GetLocationWarningMessage()
        {
            var locationService = DependencyService.Get<ILocationService>();

            // Unavailable, the status of a working location, yields no text and so no row; a status
            // not listed below falls to the default message.
            switch (await locationService.GetLocationServicesStatus())
            {
                case LocationServicesStatuses.Unavailable:
                    return null;
                case LocationServicesStatuses.NotSupported:
                    return "Location Services is not supported on this device.";

                // This case and LocationAlwaysDenied deliberately share the same text.
                case LocationServicesStatuses.LocationWhenInUseDenied:
                    return "The app needs Location Services to be ON and set to ALWAYS.";

                case LocationServicesStatuses.LocationAlwaysDenied:
                    return "The app needs Location Services to be ON and set to ALWAYS.";

                case LocationServicesStatuses.NotGrantedAlways:
                    return "The app needs Always Location Permissions to track location in the background.";
                case LocationServicesStatuses.Failed:
                    return
                        "Location Services has encountered an unknown issue. Please send the logs from the About page.";
                default:
                    return "Status of Location Services could not be determined.";
            }
        }

        /// <summary>
        /// Wraps the location status message in a red row made of an icon, the text and a
        /// "re-check" button. Returns null when GetLocationWarningMessage gives null or blank text,
        /// as it does for Unavailable.
        /// </summary>
        private async Task<View> GetLocationWarning()
        {
            var locationWarningText = await GetLocationWarningMessage();

            if (string.IsNullOrWhiteSpace(locationWarningText))
                return null;

            var locationWarning = new Label
            {
                Text = locationWarningText,
                TextColor = Color.White,
                Margin = new Thickness(15, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };

            var locationButton = new Button
            {
                Text = "re-check",
                Padding = 0,
                Margin = 0,
                TextColor = Color.White,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };

            // The click handler cannot await, so the Refresh task is handed to
            // FireAndForgetSafeAsync with an ErrorHandler instead of being awaited.
            locationButton.Clicked += delegate { Refresh().FireAndForgetSafeAsync(new ErrorHandler()); };

            // Only Android gets the smaller button font. Other platforms keep the default size.
            if (DeviceInfo.Platform.Equals(DevicePlatform.Android))
                locationButton.FontSize = 10;

            var imageView = new TintedImage
            {
                Source = "info.png",
                TintColor = Color.White,
                HeightRequest = 30,
                WidthRequest = 30
            };

            var stackView = new StackLayout
            {
                Padding = 10,
                BackgroundColor = Color.FromHex("d9534f"),
                Orientation = StackOrientation.Horizontal
            };

            stackView.Children.Add(imageView);
            stackView.Children.Add(locationWarning);
            stackView.Children.Add(locationButton);

            return stackView;
        }

        /// <summary>
        /// The row is hidden only while WarningState.IsTracking is true, so it shows whenever that
        /// shared flag is false.
        /// </summary>
        private View GetTrackingWarning()
        {
            if (WarningState.IsTracking)
                return null;

            var trackingWarning = new Label
            {
                Text = "Tracking is disabled. Circle Mobile is not tracking your position.",
                TextColor = Color.White,
                Margin = new Thickness(15, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };

            var trackingButton = new Button
            {
                Text = "Enable",
                Padding = 0,
                Margin = 0,
                TextColor = Color.White,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };

            // The button only broadcasts "EnableTracking" with this view as the sender and does
            // not change WarningState itself. The row goes away only after a "TrackingEnabled"
            // message triggers a rebuild.
            trackingButton.Clicked += delegate { MessagingCenter.Send(this, "EnableTracking"); };

            if (DeviceInfo.Platform.Equals(DevicePlatform.Android))
                trackingButton.FontSize = 10;

            var imageView = new TintedImage
            {
                Source = "info.png",
                TintColor = Color.White,
                HeightRequest = 30,
                WidthRequest = 30
            };

            var stackView = new StackLayout
            {
                Padding = 10,
                BackgroundColor = Color.FromHex("d9534f"),
                Orientation = StackOrientation.Horizontal
            };

            stackView.Children.Add(imageView);
            stackView.Children.Add(trackingWarning);
            stackView.Children.Add(trackingButton);

            return stackView;
        }

        /// <summary>
        /// Shows the shared failure counter and has no button; it disappears once the counter is
        /// back to zero. For example, a count of 3 renders "3 Position Update(s) have failed."
        /// </summary>
        private View GetPositionWarning()
        {
            if (WarningState.PositionUpdateFailCount == 0)
                return null;

            var imageView = new TintedImage
            {
                Source = "info.png",
                TintColor = Color.White,
                HeightRequest = 30,
                WidthRequest = 30
            };

            var positionWarning = new Label
            {
                Text = $"{WarningState.PositionUpdateFailCount} Position Update(s) have failed.",
                TextColor = Color.White,
                Margin = new Thickness(15, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };

            var stackView = new StackLayout
            {
                Padding = 10,
                BackgroundColor = Color.FromHex("d9534f"),
                Orientation = StackOrientation.Horizontal
            };

            stackView.Children.Add(imageView);
            stackView.Children.Add(positionWarning);

            return stackView;
        }

        private async Task<View> GetNotificationWarning()
        {
            var device = DependencyService.Get<IDevice>();

            // Any true result hides the row. The check is awaited again on every render, so the
            // result is not cached.
            if (await device.HasPushNotifications())
                return null;

            var imageView = new TintedImage
            {
                Source = "info.png",
                TintColor = Color.White,
                HeightRequest = 30,
                WidthRequest = 30
            };

            var notificationWarning = new Label
            {
                Text =
                    "Notifications are not enabled. They must be enabled for Circle Mobile to function correctly.",
                TextColor = Color.White,
                Margin = new Thickness(15, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };

            var notificationButton = new Button
            {
                Text = "re-check",
                Padding = 0,
                Margin = 0,
                TextColor = Color.White,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };
            // "re-check" here runs the same Refresh as the location row, which requests location
            // permission when needed and sends "RefreshHome", and does not query notifications
            // directly. Unlike the location and tracking rows, this button keeps its default font
            // size on Android.
            notificationButton.Clicked += delegate { Refresh().FireAndForgetSafeAsync(new ErrorHandler()); };

            var stackView = new StackLayout
            {
                Padding = 10,
                BackgroundColor = Color.FromHex("d9534f"),
                Orientation = StackOrientation.Horizontal
            };

            stackView.Children.Add(imageView);
            stackView.Children.Add(notificationWarning);
            stackView.Children.Add(notificationButton);

            return stackView;
        }

        private View GetBatteryPowerSaverWarning()
        {
            // Only an explicit Off hides the row, so any other status, such as On or unknown,
            // shows the warning.
            if (Battery.EnergySaverStatus == EnergySaverStatus.Off)
                return null;

            var imageView = new TintedImage
            {
                Source = "info.png",
                TintColor = Color.White,
                HeightRequest = 30,
                WidthRequest = 30
            };

            var batteryWarning = new Label
            {
                Text = "Battery Power Saver enabled. Circle Mobile might not operate or track GPS correctly",
                TextColor = Color.White,
                Margin = new Thickness(15, 0),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center
            };

            var batteryButton = new Button
            {
                Text = "re-check",
                Padding = 0,
                Margin = 0,
                TextColor = Color.White,
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };
            // Same background Refresh as the other "re-check" buttons. The energy saver status is
            // read again only on the next RenderWarning.
            batteryButton.Clicked += delegate { Refresh().FireAndForgetSafeAsync(new ErrorHandler()); };

            var stackView = new StackLayout
            {
                Padding = 10,
                BackgroundColor = Color.FromHex("d9534f"),
                Orientation = StackOrientation.Horizontal
            };

            stackView.Children.Add(imageView);
            stackView.Children.Add(batteryWarning);
            stackView.Children.Add(batteryButton);

            return stackView;
        }
    }
}
