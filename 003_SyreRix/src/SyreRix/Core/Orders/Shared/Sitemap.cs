/*
 * Defines plain data classes for links, commands and small ID/name, coordinate and time-zone
 * records, all with public settable properties. Links and commands each pair a relation name with
 * an href and an HTTP method string; the method has a default that only the three-argument
 * constructors override. IDNameViewModel gathers lists of both, and the Empty factories return
 * zero-ID records with empty strings.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SyreRix.Core.Orders.Shared {
    public class SitemapCommand {
        public string Rel { get; set; }
        public string Href { get; set; }
        /// <summary>
        /// Stays PUT unless the three-argument constructor sets it; the two-argument form keeps
        /// this default.
        /// </summary>
        public string Method { get; set; } = "PUT";

        public SitemapCommand () { }

        public SitemapCommand (string rel, string href) {
            Rel = rel;
            Href = href;
        }

        public SitemapCommand (string rel, string href, string method) {
            Rel = rel;
            Href = href;
            Method = method;
        }
    }

    public class SitemapLink {
        /// <summary>
        /// Defaults to GET, unlike SitemapCommand; only the three-argument constructor changes it.
        /// </summary>
        public string Method { get; set; } = "GET";

        public SitemapLink () { }

        public SitemapLink (string rel, string href) {
            Rel = rel;
            Href = href;
        }

        public SitemapLink (string rel, string href, string method) {
            this.Rel = rel;
            this.Href = href;
            this.Method = method;
        }

        public string Rel { get; set; }
        public string Href { get; set; }
        public string Warn { get; set; }

        /// <summary>
        /// Builds a new link from Rel, Href and Method only, so Warn is not carried over and is
        /// null on the copy.
        /// </summary>
        public SitemapLink Copy () {
            return new SitemapLink (Rel, Href, Method);
        }
    }

    public class SitemapMetaBase {
        public string MetaType { get; set; }

        public SitemapMetaBase () { }

        public SitemapMetaBase (SitemapMetaType metaType) {
            // Stores the enum member's name as text rather than its numeric value.
            this.MetaType = metaType.ToString ();
        }
    }

    public class IDNameViewModel {
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check. The
        /// three-argument constructor replaces Links with the caller's list object itself.
        /// </summary>
        public IList<SitemapLink> Links { get; set; } = new List<SitemapLink> ();
        public IList<SitemapCommand> Commands { get; set; } = new List<SitemapCommand> ();

        public IDNameViewModel() { }
        public IDNameViewModel (int id, string name) {
            ID = id;
            Name = name;
        }
        public IDNameViewModel (int id, string name, IList<SitemapLink> links) : this(id, name) {
            Links = links;
        }

        public static IDNameViewModel Empty () {
            return new IDNameViewModel (0, string.Empty);
        }
    }

    public class LatLngViewModel {
        public LatLngViewModel(float lat, float lng) {
            Lat = lat;
            Lng = lng;
        }
        public float Lat { get; set; }
        public float Lng { get; set; }
    }

    public class TimeZoneViewModel {
        public int ID { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public string IANA { get; set; }

        public TimeZoneViewModel (int id, string name, string shortName, string iana) {
            this.ID = id;
            this.Name = name;
            this.ShortName = shortName;
            this.IANA = iana;
        }

        public static TimeZoneViewModel Empty () {
            return new TimeZoneViewModel (0, string.Empty, string.Empty, string.Empty);
        }
    }
}
