/*
 * Builds the app's main tab bar from the links and commands in a home view model, adding most tabs
 * only when their matching link or command is present. The constructor stores the model and builds
 * the tabs at once. The Workload tab's list is given OfferCountChanged as a callback, which later
 * swaps that tab's title and icon between a workload form and an offers form. Every tab gets its
 * icon through SetPageIconImageSource, which uses an image file on iOS and a font glyph on other
 * platforms.
 */
using SyreRix.Core.Orders.Shared;
using SyreRix.Forms.Manifests;
using SyreRix.SharedKernel;
using SyreRix.SharedKernel.Contracts;
using SharedKernel.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SyreRix.Forms
{
    public class TabbedMainPage : TabbedPage
    {
        readonly HomeViewModel _homeResponse;
        ManifestsList _manifestList;
        NavigationPage _manifestPage;
        /// <summary>
        /// Last offer count shown on the tab; it starts at 0, so a first report of zero offers
        /// changes nothing.
        /// </summary>
        int _currentOfferCount = 0;

        public TabbedMainPage(HomeViewModel homeResponse)
        {
            _homeResponse = homeResponse;
            // BuildTabPages contains no await, so its tabs are added before the constructor
            // returns even though the returned task is not awaited.
            BuildTabPages();
        }

        public async Task BuildTabPages()
        {
            // Active Work
            _homeResponse.Links.SingleOrMaybe(x => x.Rel == "Manifests").Value(
                manifestsLink =>
                {
                    // When a Manifests link is found, the Active Work tab is added first, so it
                    // sits at index 0.
                    var activeTab = new NavigationPage(new ManifestActiveList(manifestsLink))
                    {
                        Title = "Active Work"
                    };
                    SetPageIconImageSource(activeTab, "\uF4DF", "active_manifest.png");

                    Children.Add(activeTab);
                });

            // Workload
            var offerLink = _homeResponse.Links
                .Where(x => x.Rel == "GetPlanOffers")
                .SingleOrMaybe();

            _homeResponse.Links.SingleOrMaybe(x => x.Rel == "Manifests")
                .Value(
                    link =>
                    {
                        // The same Manifests link feeds the Workload list, together with the
                        // optional GetPlanOffers link and the callback that retitles this tab when
                        // the offer count changes.
                        _manifestList = new ManifestsList(link, offerLink, OfferCountChanged);
                        _manifestPage = new NavigationPage(_manifestList)
                        {
                            Title = "Workload"
                        };
                        SetPageIconImageSource(_manifestPage, "\uF073", "calendar.png");

                        Children.Add(_manifestPage);
                    });

            // IF there is more than one driver for this user, then provide them with a list of them to pull their own profiles
            var driverLinks = _homeResponse.Carriers.SelectMany(x => x.Links).Where(x => x.Rel == "GetDriver").ToArray();
            // GetDriver links are counted across all carriers. Exactly one opens that carrier's
            // profile directly, two or more show a driver list, and none adds no Profile tab. With
            // one link, exactly one carrier holds it, so the Single call below cannot fail.
            if (driverLinks.Length == 1)
            {
                // Profile
                var profileTab = new NavigationPage(new MyProfilePage(_homeResponse.Carriers.Single(x => x.Links.Any(l => l.Rel == "GetDriver"))))
                {
                    Title = "Profile",
                };
                SetPageIconImageSource(profileTab, "\uF2C2", "user.png");

                Children.Add(profileTab);
            }
            else if (driverLinks.Length > 1)
            {
                var driverListTab = new NavigationPage(new DriverListPage())
                {
                    Title = "Profile",
                };
                SetPageIconImageSource(driverListTab, "\uF2C2", "user.png");

                Children.Add(driverListTab);
            }

            // AddPosition and ManifestPosition each add their own Position tab, so a home model
            // carrying both commands gets two Position tabs.
            _homeResponse.Commands.SingleOrMaybe(x => x.Rel == "AddPosition").Value(
                cmd =>
                {
                    string icon = DeviceInfo.Platform.Equals(DevicePlatform.iOS) ? "\uF276" : "\uF3C5";

                    var positionTab = new NavigationPage(new PositionPage(cmd))
                    {
                        Title = "Position"
                    };
                    SetPageIconImageSource(positionTab, icon, "map_marker.png");

                    Children.Add(positionTab);
                });

            _homeResponse.Commands.SingleOrMaybe(x => x.Rel == "ManifestPosition").Value(
                cmd =>
                {
                    string icon = DeviceInfo.Platform.Equals(DevicePlatform.iOS) ? "\uF276" : "\uF3C5";

                    var positionTab = new NavigationPage(new PositionPage(cmd))
                    {
                        Title = "Position"
                    };
                    SetPageIconImageSource(positionTab, icon, "map_marker.png");

                    Children.Add(positionTab);
                });

            // The About tab is added in every case and, being added last, always ends the tab bar.
            var aboutTab = new NavigationPage(new AboutPage())
            {
                Title = "About",
            };
            SetPageIconImageSource(aboutTab, "\uF129", "info.png");

            Children.Add(aboutTab);
        }

        /// <summary>
        /// Rebuilds the Workload tab when the reported offer count differs from the last one. For
        /// example, a count of 3 gives the title "Offers (3)" with the price icon. A later 0
        /// restores "Workload" with the calendar icon, and repeating the same count returns at
        /// once.
        /// </summary>
        void OfferCountChanged(int offerCount)
        {
            if (offerCount == _currentOfferCount)
            {
                // it didn't change
                return;
            }

            if (_manifestPage != null)
            {
                Children.Remove(_manifestPage);
            }

            // The old wrapper is removed and the same list page instance is wrapped in a new
            // NavigationPage.
            _manifestPage = new NavigationPage(_manifestList);

            if (offerCount > 0)
            {
                _manifestPage.Title = $"Offers ({offerCount})";

                SetPageIconImageSource(_manifestPage, "\uF0D6", "price.png");
            }
            else
            {
                _manifestPage.Title = "Workload";

                SetPageIconImageSource(_manifestPage, "\uF073", "calendar.png");
            }

            _currentOfferCount = offerCount;

            // Index 1 puts the tab back after Active Work, which BuildTabPages adds from the same
            // Manifests link just before the Workload tab.
            Children.Insert(1, _manifestPage);
        }

        /// <summary>
        /// Sets a tab icon from the image file name on iOS or from the font glyph on other
        /// platforms. Callers pass both, so either branch has what it needs.
        /// </summary>
        public void SetPageIconImageSource(Page page, string icon, string imagePath)
        {
            // Tab icons can use either a FontImageSource or an image file source, but not both.
            // When the font source is used from code, the parameters have to be set on the
            //  actual object, itself.

            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // iOS uses the image files.
                page.IconImageSource = imagePath;
            }
            else
            {
                // The glyph is drawn in dim gray, and its font family is bound below to the
                // FontAwesomeLight application resource.
                page.IconImageSource = new FontImageSource()
                {
                    Glyph = icon,
                    Color = Color.DimGray
                };

                // Oh, yes.. sort of like XAML, but it *has* to be here.
                page.IconImageSource.SetDynamicResource(FontImageSource.FontFamilyProperty, "FontAwesomeLight");
            }
        }
    }
}
