/*
 * Four note priority levels whose integer values rise from Low to Critical.
 */
namespace SyreRix.Forms.Manifests
{
    public enum NotePriority
    {
        Low = 2078,
        Normal = 2079,
        /// <summary>
        /// A gap follows Normal, so not every in-range integer names a member.
        /// </summary>
        High = 2124,
        Critical = 2125
    }
}
