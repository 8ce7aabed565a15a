using System.Collections.Generic;
using SyreRix.Core.Orders.Shared;

namespace SharedKernel.ManifestService
{
    /// <summary>
    /// The plan-offer part of a manifest: where the empty start is, the reasons a driver may give
    /// for rejecting it, and the "RejectPlanOffer" command that takes a RejectPlanOfferPayload.
    /// </summary>
    public class OfferViewModel
    {
        public EmptyStartLocationViewModel EmptyStartAtLocation { get; set; } = new EmptyStartLocationViewModel();
        public List<IDNameViewModel> RejectReasons { get; set; } = new List<IDNameViewModel>();
        public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand>();

        public class EmptyStartLocationViewModel
        {
            public string City { get; set; }
            public string StateCode { get; set; }
        }
    }
}
