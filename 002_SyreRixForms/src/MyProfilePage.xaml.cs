/*
 * Loads a driver profile through the carrier view model's "GetDriver" link and copies it into the
 * bound ProfileViewModel: contact fields, a derived status label, description and color, the
 * vehicle, the trailers and an optional service history. It also keeps the "ConfirmInService"
 * command and "GetRequestOutOfService" link that the response offers. OnAppearing loads once per
 * page instance and then hooks the location warning, which OnDisappearing unhooks. The refresh
 * button and a confirmed in-service command both reload with force. The two service buttons use
 * the command and link saved by the latest load.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.Core.SharedKernel.Extensions;
using SyreRix.SharedKernel.Contracts;
using SyreRix.SharedKernel.Extensions;
using SyreRix.SharedKernel.Helpers;
using SyreRix.SharedKernel.Services;
using static SharedKernel.DriverProfileService;
using SharedKernel.Extensions;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyreRix.Forms
{
    public partial class MyProfilePage
    {
        /// <summary>
        /// Created once and set as BindingContext; LoadData changes this same instance instead of
        /// replacing it.
        /// </summary>
        private readonly ProfileViewModel _viewModel = new ProfileViewModel();
        private readonly CarrierInfoViewModel _carrierInfoViewModel;
        private readonly IBradeTixHttpClient _httpClient;
        private readonly IHomeService _homeService;
        /// <summary>
        /// Replaced on each load that reaches this point; null when the response does not offer it,
        /// which also clears CanConfirmInService.
        /// </summary>
        private SitemapCommand _confirmInServiceCommand;
        private SitemapLink _getRequestOutOfServiceLink;
        /// <summary>
        /// Set only at the end of a load with no exception, so a failed load is tried again the
        /// next time the page appears.
        /// </summary>
        private bool _isLoaded;

        public MyProfilePage(CarrierInfoViewModel carrierInfoViewModel)
        {
            _carrierInfoViewModel = carrierInfoViewModel;
            _httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
            _homeService = DependencyService.Get<IHomeService>();
            InitializeComponent();
            BindingContext = _viewModel;
            Title = carrierInfoViewModel.CarrierName;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // LoadData catches its own exceptions, so the location warning is still subscribed
                // after a failed load.
                await LoadData();
                LocationWarning.Subscribe();
                await LocationWarning.RenderWarning();
            }
            catch (Exception e)
            {
                UnhandledExceptionHandler.DisplayUIError(this, e);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            LocationWarning.Unsubscribe();
        }

        private async Task LoadData(bool force = false)
        {
            // A plain reappearance reuses the data already loaded; refresh and in-service
            // confirmation pass force to fetch again.
            if (_isLoaded && !force) return;
            try
            {
                // The finally block clears this flag even when the request throws.
                _viewModel.IsLoading = true;
                _viewModel.PropertiesChanged();

                // Single throws when the carrier has no "GetDriver" link or more than one; the
                // catch below shows that as a UI error.
                var link = _carrierInfoViewModel.Links.Single(x => x.Rel == "GetDriver");
                var response = await _httpClient.QueryAsync<DriverProfileResponse.ViewModel>(link);
                var (status, description) = StatusLabel(response);

                _viewModel.Name = response.Name;
                _viewModel.Email = response.Email;
                _viewModel.Cell = response.Cell;
                _viewModel.Status = status;
                _viewModel.StatusDescription = description;
                _viewModel.StatusColor = StatusColor(response);

                _viewModel.Vehicle = new ProfileViewModel.AssetViewModel
                {
                    Name = response.Vehicle?.VehicleNumber,
                    Status = response.Vehicle?.Status,
                };

                // The trailer collection is cleared and refilled through the UI-thread helpers
                // rather than replaced.
                await _viewModel.Trailers.UIThreadClear();

                var trailers = response.Trailers.Select(x => new ProfileViewModel.AssetViewModel
                {
                    Name = x.TrailerNumber,
                    Status = x.Status,
                }).ToArray();

                await _viewModel.Trailers.UIThreadAddRange(trailers);

                // If the history request throws, the command and link below keep their old values
                // and _isLoaded stays false.
                await GetServiceHistory(response);

                // SingleOrDefault yields null when the command is absent but throws if it appears
                // more than once.
                _confirmInServiceCommand = response.Commands.SingleOrDefault(x => x.Rel == "ConfirmInService");
                _viewModel.CanConfirmInService = _confirmInServiceCommand != null;

                _getRequestOutOfServiceLink = response.Links.SingleOrDefault(x => x.Rel == "GetRequestOutOfService");
                _viewModel.CanRequestOutOfService = _getRequestOutOfServiceLink != null;

                _isLoaded = true;
            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
            finally
            {
                _viewModel.IsLoading = false;
                _viewModel.PropertiesChanged();
            }
        }

        private async Task GetServiceHistory(DriverProfileResponse.ViewModel viewModel)
        {
            // Without this link the history section is hidden and no request is made.
            var link = viewModel.Links.SingleOrDefault(x => x.Rel == "GetDriverServiceHistory");
            if (link == null)
            {
                _viewModel.ServiceHistoryVisible = false;
                return;
            }

            _viewModel.ServiceHistoryVisible = true;
            // The query is appended to a copy, so the link in the response keeps its own Href.
            var effectiveLink = link.Copy();
            effectiveLink.Href += "?IncludeAssociatedAssets=False";
            var historyResult =
                await _httpClient.QueryAsync<DriverServiceHistoryResponse.ViewModel>(effectiveLink);

            _viewModel.ServiceHistories = historyResult.ServiceHistories;
        }

        /// <summary>
        /// Returns (status, description), testing the cases in order so that the first match wins.
        /// For example, a vehicle with a ManifestID and a status that is not future gives ("On a
        /// Load", "No plans to go Out of Service"). OutService false with IsFuture true gives "In
        /// Service" plus the planned out-of-service date and place. A status matching no branch, or
        /// no status at all, gives two empty strings.
        /// </summary>
        private (string, string) StatusLabel(DriverProfileResponse.ViewModel viewModel)
        {
            var serviceStatus = viewModel.ServiceStatus;
            if (serviceStatus == null)
            {
                return (string.Empty, string.Empty);
            }

            if (viewModel.Vehicle?.ManifestID != null && !serviceStatus.IsFuture)
            {
                return ("On a Load", "No plans to go Out of Service");
            }
            
            if (serviceStatus.OutService == false && serviceStatus.IsFuture)
            {
                // SpecifyKind marks the date as UTC without shifting it, so FormatLocal converts
                // it from UTC. The marked value is written back onto the response object.
                serviceStatus.OutServiceDate = DateTime.SpecifyKind(serviceStatus.OutServiceDate, DateTimeKind.Utc);
                return ("In Service", $"Due to go out of service on {serviceStatus.OutServiceDate.FormatLocal()} at {serviceStatus.OutServiceCity}, {serviceStatus.OutServiceState}");
            }

            if (serviceStatus.OutService == false && serviceStatus.IsFuture == false)
            {
                return ("In Service", "No plans to go Out of Service");
            }

            if (serviceStatus.OutService == true)
            {
                serviceStatus.InServiceDate = DateTime.SpecifyKind(serviceStatus.InServiceDate, DateTimeKind.Utc);
                return ("Out of Service", $"Due to come back In Service on {serviceStatus.InServiceDate.FormatLocal()} at {serviceStatus.InServiceCity}, {serviceStatus.InServiceState}");
            }

            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// Maps the response to a color name. A ManifestID gives "orange" even when there is no
        /// service status, for which StatusLabel returns empty strings. Any future status gives
        /// "green" whatever OutService holds. For example, OutService false, IsFuture false and
        /// IsConfirmed false give "yellow".
        /// </summary>
        private string StatusColor(DriverProfileResponse.ViewModel viewModel)
        {
            // On a load
            if (viewModel.Vehicle?.ManifestID != null)
            {
                return "orange";
            }

            if (viewModel.ServiceStatus == null)
            {
                return "";
            }

            if (viewModel.ServiceStatus.IsFuture)
            {
                return "green";
            }

            if (viewModel.ServiceStatus.OutService == false && viewModel.ServiceStatus.IsConfirmed)
            {
                return "green";
            }

            if (viewModel.ServiceStatus.OutService == false && viewModel.ServiceStatus.IsConfirmed == false)
            {
                return "yellow";
            }

            if (viewModel.ServiceStatus.OutService == true)
            {
                return "blue";
            }
            return "";
        }

        private void ServiceHistoryListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with a null item, which this
            // guard ignores.
            if (e.SelectedItem == null)
                return;

            var serviceHistoryItem = (DriverServiceHistoryResponse.ViewModelServiceHistory)e.SelectedItem;

            Device.BeginInvokeOnMainThread( async () =>
            {
                ((ListView)sender).SelectedItem = null;
                var page =
                    new ServiceHistoryPage(serviceHistoryItem);
                await Navigation.PushAsync(page);
            });
        }

        private async void BtnConfirmInService_OnClicked(object sender, EventArgs e)
        {
            try
            {
                // The position is fetched before the confirmation dialog is shown.
                var currentLocation = await DependencyService.Get<ILocationService>().GetCurrentPosition();

                var confirmDriverIsInService =
                    await DisplayAlert("In Service", "Are you sure you want to place yourself in service?", "Yes",
                        "No");

                if (confirmDriverIsInService)
                {
                    // The first lambda builds the form payload from the position's latitude and
                    // longitude; the second supplies null as the payload.
                    var payload = currentLocation.Value(x => new
                    {
                        form = new
                        {
                            formID = 2290,
                            data = new
                            {
                                lat = x.Latitude,
                                lng = x.Longitude
                            }
                        }
                    }, 
                    () => default(object));

                    // Resumes on the UI thread, where LoadData updates the bound view model.
                    await _httpClient.CommandAsync(_confirmInServiceCommand, payload);
                    // Reloads with force so the status, color and button availability reflect the
                    // command just sent.
                    await LoadData(true);
                }
            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }

        private async void BtnRequestOutOfService_OnClicked(object sender, EventArgs e)
        {
            try
            {
                var requestOutOfServicePage = new RequestOutOfServicePage(_getRequestOutOfServiceLink);
                await Navigation.PushAsync(requestOutOfServicePage);
            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }

        private async void Refresh_OnClicked(object sender, EventArgs e)
        {
            try
            {
                await LoadData(true).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                UnhandledExceptionHandler.DisplayUIError(this, exception);
            }
        }
    }
}
