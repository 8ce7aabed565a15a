namespace SyreRix.Core.Orders.Shared
{
    /// <summary>
    /// Kinds of sitemap metadata; no kind is named by the app yet.
    /// </summary>
    public enum SitemapMetaType
    {
    }
}
