/*
 * Sends exceptions to the static Serilog logger and, through the DisplayUIError extensions, to the
 * user. The two runtime event handlers wrap the incoming exception in a new Exception named after
 * the handler, so the log shows which event caught it. Both DisplayUIError variants log first,
 * then choose the text by type: AppException and HttpAppException show their own message, anything
 * else a generic one, with the dialog posted to the main thread.
 */
using System;
using System.Threading.Tasks;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Services;
using Serilog;
using SharedKernel.Extensions;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Helpers
{
    public static class UnhandledExceptionHandler
    {
        /// <summary>
        /// Logs the unhandled exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public static void LogUnhandledException(Exception exception)
        {
            // Any failure inside logging is swallowed, so reporting an exception can never throw a
            // new one out of a handler.
            try
            {
                Log.Logger.Error(exception, "Unhandled Exception");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tasks the scheduler on unobserved task exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        public static void TaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandledException(new Exception(nameof(TaskSchedulerOnUnobservedTaskException), e.Exception));
            // Marking the exception observed after logging keeps the runtime's unobserved-task
            // escalation from applying to it.
            e.SetObserved();
        }

        /// <summary>
        /// Currents the domain on unhandled exception.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        public static void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If ExceptionObject is not an Exception the cast yields null, so only the handler
            // name is logged, with no inner exception.
            LogUnhandledException(new Exception(nameof(CurrentDomainOnUnhandledException),
                e.ExceptionObject as Exception));
        }

        public static void DisplayUIError(this Page page, Exception ex)
        {
            LogUnhandledException(ex);
            if (ex is NoAccountsException)
            {
                // A NoAccountsException shows no alert; the page is sent as the RefreshHome
                // message sender instead.
                MessagingCenter.Send(page, "RefreshHome");
            }
            else if (ex is AppException || ex is HttpAppException)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The alert's task is handed to FireAndForgetSafeAsync rather than awaited, so
                    // nothing here waits for the user to close it.
                    page.DisplayAlert("Error", ex.Message, "Close").FireAndForgetSafeAsync();
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    page.DisplayAlert("Error", "There was an unexpected error.", "Close").FireAndForgetSafeAsync();
                });
            }
        }

        public static void DisplayUIError(this Exception ex)
        {
            LogUnhandledException(ex);
            // The page-less variant resolves IDialogService on each call; its HttpAppException and
            // AppException branches show the same thing.
            var service = DependencyService.Get<IDialogService>();
            if (ex is HttpAppException)
            {
                Device.BeginInvokeOnMainThread(() => { service.Show("Error", ex.Message); });
            }
            else if (ex is AppException)
            {
                Device.BeginInvokeOnMainThread(() => { service.Show("Error", ex.Message); });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() => { service.Show("Error", "There was an unexpected error."); });
            }
        }

        public static void LogException(this Exception ex)
        {
            LogUnhandledException(ex);
        }
    }
}
