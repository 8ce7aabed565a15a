using System;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.Core.Orders.Shared;
using SyreRix.SharedKernel.DataAccessServices;
using SyreRix.SharedKernel.Helpers;
using SharedKernel.Extensions;
using Xamarin.Forms;

namespace SyreRix.Forms.Manifests
{
    /// <summary>
    /// One manifest, loaded from its "Manifest" link into a ManifestProfile and loaded again when
    /// that profile asks for it ("ReloadStopList"). A plan offer can be rejected from the toolbar.
    /// </summary>
    public class ManifestPage : ContentPage
    {
        private readonly SitemapLink _link;
        private readonly ManifestProfile _profile = new ManifestProfile();

        public ManifestPage(SitemapLink link)
        {
            _link = link;
            Title = "Manifest";
            Content = _profile;

            // Only this page's profile reloads this page; other manifest pages may be open too.
            MessagingCenter.Subscribe<ManifestProfile>(this, "ReloadStopList", sender =>
            {
                if (sender == _profile)
                {
                    LoadData().FireAndForgetSafeAsync(new ErrorHandler());
                }
            });

            LoadData().FireAndForgetSafeAsync(new ErrorHandler());
        }

        private async Task LoadData()
        {
            try
            {
                var manifest = await ManifestService.FetchManifest(_link);

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    Title = $"Manifest #{manifest.ManifestHeader?.ManifestNumber}";
                    _profile.Manifest = manifest;
                    _profile.PlanOffer = manifest.PlanOffer;

                    ToolbarItems.RemoveByName("Reject");
                    var rejectCommand = manifest.PlanOffer?.Commands.SingleOrDefault(x => x.Rel == "RejectPlanOffer");
                    if (rejectCommand != null)
                    {
                        ToolbarItems.Add(new ToolbarItem("Reject", null, () =>
                        {
                            Navigation.PushAsync(new RejectOfferPage(manifest.PlanOffer.RejectReasons, rejectCommand)).FireAndForgetSafeAsync(new ErrorHandler());
                        }));
                    }
                });
            }
            catch (Exception ex)
            {
                UnhandledExceptionHandler.DisplayUIError(this, ex);
            }
        }
    }
}
