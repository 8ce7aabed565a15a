/*
 * Shows native Android alert dialogs for shared code. One kind is a one-button message; the other
 * is a Yes/No prompt that runs an async callback on Yes. Each dialog is built on the current
 * activity, or on the application context when no activity is tracked.
 */
using Android.App;
using Android.Content;
using SyreRix.SharedKernel.Contracts;
using Plugin.CurrentActivity;
using System;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(SyreRix.Droid.Services.DependencyServices.DialogServiceImplementation))]
namespace SyreRix.Droid.Services.DependencyServices
{
    public class DialogServiceImplementation : IDialogService
    {
        public void Show(string text)
        {
            Show("Alert", text);
        }

        public void Show(string title, string text)
        {
            var context = CrossCurrentActivity.Current.Activity ?? Application.Context;

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(context);
            var alert = alertDialogBuilder.Create();
            alert.SetTitle(title);
            alert.SetMessage(text);
            alert.SetButton("OK", (c, ev) =>
            {
                alert.Hide();
            });

            alert.Show();
        }

        public void YesNo(string title, string text, Func<Task> yesCallback)
        {
            var context = CrossCurrentActivity.Current.Activity ?? Application.Context;

            AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(context);
            var alert = alertDialogBuilder.Create();
            alert.SetTitle(title);
            alert.SetMessage(text);

            // Yes goes in the second button slot, and the dialog hides only after the callback's
            // task completes.
            alert.SetButton2("Yes", async (c, ev) =>
            {
               await yesCallback();
               alert.Hide();
            });
            // No only hides the dialog and never invokes the callback.
            alert.SetButton("No", (c, ev) =>
            {
                alert.Hide();

            });

            alert.Show();
        }
    }
}
