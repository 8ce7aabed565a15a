using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SyreRix.SharedKernel.Extensions
{
    /// <summary>
    /// Changes bound collections on the main thread, as the views bound to them require.
    /// </summary>
    public static class CollectionExtensions
    {
        public static Task UIThreadClear<T>(this ICollection<T> collection)
        {
            return Device.InvokeOnMainThreadAsync(() => collection.Clear());
        }

        public static Task UIThreadAddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                foreach (var item in items)
                {
                    collection.Add(item);
                }
            });
        }
    }
}
