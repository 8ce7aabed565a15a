using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SyreRix.SharedKernel.Helpers;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace SharedKernel.Extensions
{
    /// <summary>
    /// Logs a failed background task and tells the user about it.
    /// </summary>
    public class ErrorHandler
    {
        public void HandleError(Exception ex)
        {
            ex.DisplayUIError();
        }
    }

    public static class TaskExtensions
    {
        /// <summary>
        /// Runs the task without awaiting it; a failure goes to the handler, or is dropped without
        /// one.
        /// </summary>
        public static async void FireAndForgetSafeAsync(this Task task, ErrorHandler handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                handler?.HandleError(ex);
            }
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Unreadable JSON gives default(T) instead of an exception.
        /// </summary>
        public static T Deserialize<T>(this string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }

    public static class StreamExtensions
    {
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }

    public static class ToolbarItemExtensions
    {
        /// <summary>
        /// An item with the same text is replaced in place; otherwise the item is added.
        /// </summary>
        public static void AddOrUpdate(this IList<ToolbarItem> items, ToolbarItem item)
        {
            var existing = items.FirstOrDefault(x => x.Text == item.Text);
            if (existing == null)
            {
                items.Add(item);
            }
            else
            {
                items[items.IndexOf(existing)] = item;
            }
        }

        public static void RemoveByName(this IList<ToolbarItem> items, string name)
        {
            foreach (var item in items.Where(x => x.Text == name).ToList())
            {
                items.Remove(item);
            }
        }
    }
}
