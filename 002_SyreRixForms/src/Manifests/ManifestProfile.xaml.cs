/*
 * A Xamarin.Forms view that shows a manifest's stops, order numbers, notes and order attributes,
 * and opens pay, advance, paperwork, reference-number and stop pages. The Manifest and PlanOffer
 * bindable properties pass new values to SetManifest and SetPlanOffer, which fill the
 * ManifestProfileViewModel that the constructor binds to the stack layout. SetManifest rebuilds
 * the stops, the link-driven commands, the pay-advance estimate and the note and attribute
 * collections. The constructor's commands read Manifest when they run, so they act on the manifest
 * set last. Adding a note posts to one movement's AddNote command and then sends "ReloadStopList".
 */
using System;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.UIHelpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Manifest = SharedKernel.ManifestService.ManifestViewModel;
using System.Linq;
using System.Collections.Generic;
using SyreRix.SharedKernel.Services;
using SyreRix.SharedKernel.Extensions;
using SyreRix.SharedKernel.Helpers;
using Newtonsoft.Json;
using SharedKernel.Extensions;
using SharedKernel.ManifestService;
using SharedKernel.ViewModels;

namespace SyreRix.Forms.Manifests
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ManifestProfile : ContentView
	{
		public static readonly BindableProperty AccountIdProperty = BindableProperty.Create(
			nameof(AccountId),
			typeof(Guid),
			typeof(ManifestProfile),
			Guid.Empty,
			BindingMode.OneWay, propertyChanged: (bindable, oldVal, newVal) =>
			{
				((ManifestProfile)bindable).AccountId = (Guid)newVal;
			});

		/// <summary>
		/// The change callback is async void, so setting Manifest returns once SetManifest reaches
		/// its first await, and the rest of the load finishes later.
		/// </summary>
		public static readonly BindableProperty ManifestProperty = BindableProperty.Create(
			nameof(Manifest),
			typeof(Manifest),
			typeof(ManifestProfile),
			null,
			BindingMode.OneWay, propertyChanged: async (bindable, oldVal, newVal) =>
			{
				await ((ManifestProfile)bindable).SetManifest((Manifest)newVal);
			});

		public static readonly BindableProperty PlanOfferProperty = BindableProperty.Create(
			nameof(PlanOffer),
			typeof(OfferViewModel),
			typeof(ManifestProfile),
			null,
			BindingMode.OneWay, propertyChanged: async (bindable, oldVal, newVal) =>
			{
				await ((ManifestProfile)bindable).SetPlanOffer((OfferViewModel)newVal);
			});

		public Guid AccountId
		{
			get => (Guid)GetValue(AccountIdProperty);
			set => SetValue(AccountIdProperty, value);
		}

		public Manifest Manifest
		{
			get => (Manifest)GetValue(ManifestProperty);
			set => SetValue(ManifestProperty, value);
		}

		public OfferViewModel PlanOffer
		{
			get => (OfferViewModel)GetValue(PlanOfferProperty);
			set => SetValue(PlanOfferProperty, value);
		}

		public ManifestProfileViewModel ViewModel { get; set; }

		public ManifestProfile()
		{
			this.InitializeComponent();

			// The view model gets a reference to this view and is the binding context only for
			// ContentViewStackLayout, not for the whole view.
			ViewModel = new ManifestProfileViewModel(this);
			ContentViewStackLayout.BindingContext = this.ViewModel;

			// Both links must exist on ManifestRate or the tap does nothing; SingleOrDefault
			// throws if two links share a rel.
			ViewModel.PayCommand = new Command(() =>
			{
				var getSettlementLineItems = Manifest.ManifestRate.Links.SingleOrDefault(x => x.Rel == "GetSettlementLineItems");
				var getDeductions = Manifest.ManifestRate.Links.SingleOrDefault(x => x.Rel == "GetDeductions");
				if (getSettlementLineItems != null && getDeductions != null )
				{
					var manifestPaySummary = new ManifestPaySummary( getSettlementLineItems, getDeductions);
					Navigation.PushAsync(manifestPaySummary);
				}
			});

			ViewModel.AdvanceCommand = new Command(() =>
			{
				var getPayAdvance = Manifest.Links.SingleOrDefault(x => x.Rel == "GetPayAdvance");
				if (getPayAdvance != null)
				{
					var paymentPage = new ManifestPayAdvance(getPayAdvance);
					Navigation.PushAsync(paymentPage);
				}
			});

			// The tap command does not await the handler; FireAndForgetSafeAsync runs it with an
			// ErrorHandler for failures.
			AddNoteButton.GestureRecognizers.Add(new TapGestureRecognizer
			{
				Command = new Command(() =>
				{
					AddNoteClickHandler().FireAndForgetSafeAsync(new ErrorHandler());
				})
			});
		}

		/// <summary>
		/// A null offer leaves the view model untouched. Otherwise the empty start location becomes
		/// "City,StateCode" with no space, for example "Dallas,TX", and its scheduled time is
		/// cleared.
		/// </summary>
		public Task SetPlanOffer(OfferViewModel offer)
		{
			if (offer == null)
			{
				return Task.CompletedTask;
			}

			try
			{
				ViewModel.EmptyStart.Scheduled = null;
				ViewModel.EmptyStart.Location = $"{offer.EmptyStartAtLocation.City},{offer.EmptyStartAtLocation.StateCode}";

			}
			finally
			{
				// Runs even if building the location throws, so the loading state is always
				// cleared and bindings refresh.
				ViewModel.IsLoading = false;
				ViewModel.PropertiesChanged();
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Returns without changes when the manifest or its header is null. The loading flag is
		/// raised and published before any work so the UI can show progress, and the finally block
		/// clears it even on failure.
		/// </summary>
		public async Task SetManifest(Manifest manifest)
		{
			if (manifest?.ManifestHeader == null)
			{
				return;
			}

			try
			{
				ViewModel.IsLoading = true;
				ViewModel.PropertiesChanged();

				Manifest = manifest;
				ViewModel.Manifest = manifest;

				var stops = new List<StopViewModel>();

				// Only the first "Empty Start" stop becomes EmptyStart, and the loop below leaves
				// every "Empty Start" stop out of the list. With none, EmptyStart keeps its
				// previous value.
				var emptyStart = Manifest.Stops.FirstOrDefault(x => x.EventType == "Empty Start");
				if(emptyStart != null)
				{
					ViewModel.EmptyStart = BuildStopViewModel(emptyStart);
				}

				foreach ( var manifestStop in manifest.Stops.Where(x => x.EventType != "Empty Start"))
				{
					var stop = BuildStopViewModel(manifestStop);
					stops.Add(stop);
				}

				ViewModel.Stops = stops;

				// Movements for orders 101, 101 and 205 give "101,205".
				var orderNumbers = Manifest.Movements.Select(x=> x.OrderNumber).Distinct();
				ViewModel.OrderNumbers = string.Join(",", orderNumbers);

				ViewModel.ReferenceNumbersCommand = new Command(() =>
				{
					var page = new ManifestOrderReferenceNumbers(Manifest.Orders);
					Navigation.PushAsync(page);

				});

				ViewModel.ManifestTitle = $"Manifest #{Manifest.ManifestHeader?.ManifestNumber} Info";

				// Pay is shown only when the manifest has a rate and that rate has a pay amount.
				ViewModel.IsPayVisible = Manifest.ManifestRate != null && Manifest.ManifestRate.PayAmount != null;

				// Without a GetDocuments link there is no command, even if an earlier manifest had one.
				ViewModel.PaperworkPageCommand = null;
				if (Manifest.Links.Any(x => x.Rel == "GetDocuments"))
				{
					ViewModel.PaperworkPageCommand = new Command(async () =>
					{
						var page = new ManifestPaperwork(Manifest.Links.Single(x => x.Rel == "GetDocuments"));
						await Navigation.PushAsync(page);
					});
				}

				var getPayAdvance = Manifest.Links.SingleOrDefault(x => x.Rel == "GetPayAdvance");
				// Reset first so an advance from an earlier manifest isn't shown; LoadPayAdvance
				// turns it back on only when the query returns a currency.
				ViewModel.IsAdvanceVisible = false;
				if (getPayAdvance != null)
				{
					await LoadPayAdvance(getPayAdvance);
				}

				// Each collection is emptied before refilling so items from the previous manifest
				// don't remain.
				await ViewModel.Notes.UIThreadClear();

				// Deleted notes are hidden; an order with several movements lists its notes once.
				var notesToAdd = manifest.Movements.DistinctBy(x => x.OrderID).SelectMany(x => x.Notes)
					.Where(x => !x.IsDeleted)
					.ToList();

				await ViewModel.Notes.UIThreadAddRange(notesToAdd);

				await ViewModel.OrderAttributes.UIThreadClear();

				var orderAttributes = manifest.Movements.DistinctBy(x => x.OrderID).SelectMany(x => x.Attributes);

				var orderAttributeStrings = new List<string>();

				foreach (var orderAttribute in orderAttributes)
				{
					// Name "Hazmat" with comment "Class 3" gives "Hazmat - Class 3"; a blank
					// comment leaves just the name.
					var orderAttributeString = orderAttribute.Name;

					if (!string.IsNullOrWhiteSpace(orderAttribute.Comment))
					{
						orderAttributeString += $" - {orderAttribute.Comment}";
					}

					orderAttributeStrings.Add(orderAttributeString);
				}

				await ViewModel.OrderAttributes.UIThreadAddRange(orderAttributeStrings);
			}
			finally
			{
				ViewModel.IsLoading = false;
				ViewModel.PropertiesChanged();
			}
		}

		/// <summary>
		/// A positive order number prefixes the event type, so 1234 and "Pick Up" give "1234 - Pick
		/// Up". Dashes and spaces are trimmed from both ends of the city/state, so " - Dallas, TX
		/// -" becomes "Dallas, TX", and null becomes "". Event types containing "Pick Up" get the
		/// truck image, all others the building image.
		/// </summary>
		private StopViewModel BuildStopViewModel(Manifest.ManifestStopViewModel stop)
		{
			var trimCharacters = new[] { '-', ' ' };

			var model = new StopViewModel
			{
				ManifestStop = stop.ManifestStop,
				OrderNumber = stop.OrderNumber,
				EventType = stop.OrderNumber > 0 ? $"{stop.OrderNumber} - {stop.EventType}" : stop.EventType,
				Scheduled = stop.Location.Scheduled,
				LocalTimeZone = stop.Location.Timezone,
				Customer = stop.Location.Name,
				Location = stop.Location.CityState?.Trim(trimCharacters) ?? "",
				Image = (stop.EventType.Contains("Pick Up")) ? ImageSource.FromFile("truck.png") : ImageSource.FromFile("building.png"),
				StatusIcon = GetStatusIcon(stop.StopStatus),
				StatusColor = GetStatusColor(stop.StopStatus),
				NoteCount = stop.NoteCount,
			};

			// iOS stacks the first line vertically with 25-unit images, and Android puts it side
			// by side with 50-unit images; other platforms keep the model's defaults.
			if (DeviceInfo.Platform.Equals(DevicePlatform.iOS))
			{
				model.FirstLineOrientation = StackOrientation.Vertical;
				model.FirstLineDateTextAlignment = TextAlignment.Start;
				model.FirstLineDateHorizontalOptions = LayoutOptions.StartAndExpand;
				model.ImageSize = 25;
			}

			if (DeviceInfo.Platform.Equals(DevicePlatform.Android))
			{
				model.FirstLineOrientation = StackOrientation.Horizontal;
				model.FirstLineDateTextAlignment = TextAlignment.End;
				model.FirstLineDateHorizontalOptions = LayoutOptions.EndAndExpand;
				model.ImageSize = 50;
			}

			model.OnSelection = new Command(OnSelection);

			return model;
		}

		/// <summary>
		/// Ignores any parameter that isn't a StopViewModel.
		/// </summary>
		private void OnSelection(object item)
		{
			if (!(item is StopViewModel selectedItem))
			{
				return;
			}

			// Single throws unless exactly one stop has this ManifestStop value. Stops without a
			// GetStop link open nothing.
			var stop = Manifest.Stops.Where(x => x.ManifestStop == selectedItem.ManifestStop).Single();

			if (!stop.Links.Any(x => x.Rel.Equals("GetStop")))
			{
				return;
			}

			var page = new ManifestStopPage(Manifest.Orders);
			page.SetStop(stop);
			page.SetManifest(new IDNameViewModel(Manifest.ManifestHeader.ManifestID, Manifest.ManifestHeader.ManifestNumber.ToString()));
			page.SetManifestLinks(Manifest.Links);

			Navigation.PushAsync(page);
		}

		/// <summary>
		/// When the response has no deduction currency the advance stays hidden. Errors are shown
		/// to the user and not rethrown, so SetManifest goes on to load notes and attributes.
		/// </summary>
		private async Task LoadPayAdvance(SitemapLink link)
		{
			var httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
			try
			{
				var queryResponse = await httpClient.QueryAsync<PayAdvanceResponseModel>(link);

				if (queryResponse.DeductionCurrency != null)
				{
					var currencyAmount = new CurrencyAmountViewModel(queryResponse.DeductionAvailable, queryResponse.DeductionCurrency.Name);

					ViewModel.IsAdvanceVisible = true;
					ViewModel.AdvanceAmount = currencyAmount.Display + " ESTIMATE";
				}
			}

			catch (Exception ex)
			{
				UnhandledExceptionHandler.DisplayUIError(ex);
			}
		}

		void CannotAddNoteError()
		{
			// The alert is posted to the main thread, since the caller may be on any thread.
			Device.BeginInvokeOnMainThread(async () => {
				await Application.Current.MainPage.DisplayAlert("Error", "Cannot add general order note.", "OK");
			});
		}

		/// <summary>
		/// Only the first movement of each order with an AddNote command is kept. With none, an
		/// error alert appears. With one, that order is used. With several, the user picks an order
		/// number; cancel or a blank choice ends the handler.
		/// </summary>
		public async Task AddNoteClickHandler()
		{
			//Where 'add note' command is available
			//distinct orders
			var movementsWithAddNote = Manifest.Movements.Where(x => x.Commands.Any(l => l.Rel == "AddNote")).DistinctBy(x => x.OrderID).ToArray();

			if (!movementsWithAddNote.Any())
			{
				CannotAddNoteError();
				return;
			}

			var movement = movementsWithAddNote.First();

			if (movementsWithAddNote.Length > 1)
			{
				const string cancelLabel = "Cancel";

				var orderNumbers = movementsWithAddNote.Select(x => x.OrderNumber.ToString()).ToArray();

				var orderNumber = await Application.Current.MainPage.DisplayActionSheet("Order Number", cancelLabel, null, orderNumbers);

				if (string.IsNullOrWhiteSpace(orderNumber) || orderNumber == cancelLabel)
				{
					return;
				}

				movement = movementsWithAddNote.Where(x => x.OrderNumber.ToString() == orderNumber).Single();
			}

			var noteText = await Application.Current.MainPage.DisplayPromptAsync("New Note", "Enter your note.");

			// A blank or cancelled prompt sends nothing.
			if (string.IsNullOrWhiteSpace(noteText))
			{
				return;
			}

			var addNoteCommand = new AddNoteCommand
			{
				Notes = new[]
				{
					new AddNoteCommand.Note
					{
						NoteText = noteText,
						Priority = (int)NotePriority.Normal,
						ShareWithDriver = true
					}
				}
			};

			var httpClient = DependencyService.Get<BradeTixHttpClientFactory>().GetHttpClient();
			try
			{
				await httpClient.CommandAsync(movement.Commands.Single(x => x.Rel == "AddNote"), addNoteCommand);

				// After the note is saved, other subscribers are told to reload the stop list,
				// with this view as sender. A failed command shows an error and sends no message.
				Device.BeginInvokeOnMainThread(() =>
				{
					MessagingCenter.Send(this, "ReloadStopList");
				});
			}
			catch (Exception ex)
			{
				UnhandledExceptionHandler.DisplayUIError(ex);
			}
		}

		/// <summary>
		/// Unknown statuses get no icon; GetStatusColor gives them Transparent in the same way.
		/// </summary>
		static ImageSource GetStatusIcon(string status)
		{
			return status switch
			{
				"Departed" => ImageSource.FromFile("ic_check_black.png"),
				"In Transit" => ImageSource.FromFile("in_transit.png"),
				"Arrived" => ImageSource.FromFile("ic_access_time_black.png"),
				_ => null
			};
		}

		static Color GetStatusColor(string status)
		{
			return status switch
			{
				"Departed" => Color.Green,
				"In Transit" => Color.Blue,
				"Arrived" => Color.Orange,
				_ => Color.Transparent
			};
		}
	}
}
