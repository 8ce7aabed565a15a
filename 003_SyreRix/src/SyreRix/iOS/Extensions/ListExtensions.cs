/*
 * Adds an item only when it is not null; the class constraint keeps value types out.
 */
using System.Collections.Generic;

namespace SyreRix.iOS.Extensions
{
    public static class ListExtensions
    {
        public static void AddIfNotNull<T>(this IList<T> list, T item) where T : class
        {
            if (item != null)
            {
                list.Add(item);
            }
        }
    }
}
