/*
 * Starts loading in its constructor: it queries the link for the form, fills the reason picker and
 * the two date and time pairs on the main thread, then replaces the spinner with the form. Request
 * runs from the button and needs both the loaded form and a picked reason. It converts both picked
 * times to UTC and posts them with the note through the RequestOutOfService command, then returns
 * to the previous page. Failures while posting are shown on this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using SharedKernel.Extensions;
using Xamarin.Forms;

namespace SyreRix.Forms
{
    /// <summary>
    /// The out of service request form loaded from the driver's GetRequestOutOfService link: reason,
    /// when the driver goes out of and comes back into service, and a note.
    /// </summary>
    public class RequestOutOfServicePage : ContentPage
    {
        private readonly SitemapLink _link;
        /// <summary>
        /// Obtained once from the factory and used for both the query and the command.
        /// </summary>
        private readonly IBradeTixHttpClient _httpClient;
        /// <summary>
        /// Null until the query completes; Request does nothing before then.
        /// </summary>
        private RequestOutOfServiceViewModel _form;

        private readonly ActivityIndicator _loading = new ActivityIndicator { IsRunning = true };
        private readonly StackLayout _formLayout = new StackLayout { Padding = 10, IsVisible = false };
        private readonly Picker _reason = new Picker { Title = "Reason", ItemDisplayBinding = new Binding("Name") };
        private readonly DatePicker _outServiceDate = new DatePicker();
        private readonly TimePicker _outServiceTime = new TimePicker();
        private readonly DatePicker _inServiceDate = new DatePicker();
        private readonly TimePicker _inServiceTime = new TimePicker();
        private readonly Editor _note = new Editor { Placeholder = "Note", HeightRequest = 100 };

        public RequestOutOfServicePage(SitemapLink link)
        {
            _link = link;
            _httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            Title = "Request Out Of Service";

            var requestButton = new Button { Text = "Request", BackgroundColor = Color.ForestGreen, TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            // Each click starts Request without awaiting it, handing its task to
            // FireAndForgetSafeAsync with a new ErrorHandler.
            requestButton.Clicked += (sender, args) => Request().FireAndForgetSafeAsync(new ErrorHandler());

            _formLayout.Children.Add(_reason);
            _formLayout.Children.Add(new Label { Text = "Out of Service", FontAttributes = FontAttributes.Bold });
            _formLayout.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _outServiceDate, _outServiceTime } });
            _formLayout.Children.Add(new Label { Text = "In Service", FontAttributes = FontAttributes.Bold });
            _formLayout.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _inServiceDate, _inServiceTime } });
            _formLayout.Children.Add(_note);
            _formLayout.Children.Add(requestButton);
            Content = new ScrollView { Content = new StackLayout { Children = { _loading, _formLayout } } };

            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadData()
        {
            _form = await _httpClient.QueryAsync<RequestOutOfServiceViewModel>(_link);

            Device.BeginInvokeOnMainThread(() =>
            {
                // Reasons is bound as received. An empty list leaves nothing to pick, so Request
                // stops at the reason check.
                _reason.ItemsSource = _form.Reasons;
                // The server's proposed dates are shown in local time.
                var outService = _form.OutServiceDate.ToLocalTime();
                var inService = _form.InServiceDate.ToLocalTime();
                // Each time is split into its date at midnight and its time of day; Request adds
                // the two back together.
                _outServiceDate.Date = outService.Date;
                _outServiceTime.Time = outService.TimeOfDay;
                _inServiceDate.Date = inService.Date;
                _inServiceTime.Time = inService.TimeOfDay;

                // Showing the form is the last step, so the form stays hidden if the query fails.
                _loading.IsVisible = false;
                _formLayout.IsVisible = true;
            });
        }

        private async Task Request()
        {
            if (_form == null)
            {
                return;
            }

            // Null while no reason is picked; the cast expects the picker's items to be
            // IDNameViewModel.
            var reason = (IDNameViewModel)_reason.SelectedItem;
            // The picked values are local. With a UTC offset of -5 hours, for example, a picked
            // 2:00 PM is posted as 19:00 UTC, the reverse of the conversion done on load.
            var outServiceDate = (_outServiceDate.Date + _outServiceTime.Time).ToUniversalTime();
            var inServiceDate = (_inServiceDate.Date + _inServiceTime.Time).ToUniversalTime();

            // The alert is awaited on the main thread, and nothing is posted.
            if (reason == null)
            {
                await Device.InvokeOnMainThreadAsync(async () => await DisplayAlert("Error", "You must specify a reason.", "OK"));
                return;
            }

            try
            {
                // Single throws unless exactly one RequestOutOfService command exists; the catch
                // below shows that the same way as a failed post.
                var command = _form.Commands.Single(x => x.Rel == "RequestOutOfService");
                // The body is an anonymous object, and a null note is sent as an empty string.
                await _httpClient.CommandAsync(command, new
                {
                    Reason = reason.ID,
                    OutServiceDate = outServiceDate,
                    InServiceDate = inServiceDate,
                    Note = _note.Text ?? ""
                });

                // PopAsync goes back one page only, to the page that pushed this one.
                await Device.InvokeOnMainThreadAsync(async () => await Navigation.PopAsync());
            }
            catch (Exception ex)
            {
                // On failure the form stays open with its values, so the request can be sent
                // again.
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }

        /// <summary>
        /// The shape of the query response; Reasons and Commands start as empty lists.
        /// </summary>
        public class RequestOutOfServiceViewModel
        {
            public List<IDNameViewModel> Reasons { get; set; } = new List<IDNameViewModel>();
            public DateTime OutServiceDate { get; set; }
            public DateTime InServiceDate { get; set; }
            public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();
        }
    }
}
