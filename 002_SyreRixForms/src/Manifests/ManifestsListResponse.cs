/*
 * The reply to a trips query: the trips, a total, and links and commands. Trips starts as an empty
 * list, so a reply that has no trips yields a count of zero.
 */
using System.Collections.Generic;
using SyreRix.Core.Orders.Shared;
using static SyreRix.Forms.Manifests.ManifestListItemModels;

namespace SyreRix.Forms.Manifests
{
    public class ManifestsListResponse
    {
        public int TripsTotal { get; set; }

        public List<Manifest> Trips { get; set; } = new List<Manifest>();

        public IList<SitemapLink> Links { get; } = new List<SitemapLink>();

        public IList<SitemapCommand> Commands { get; } = new List<SitemapCommand>();
    }
}
