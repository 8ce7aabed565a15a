/*
 * Copies a Java object that implements IEnumerable into a new .NET list. Elements that are not of
 * type T become null entries, and an object that is not enumerable yields an empty list.
 */
using System;
using System.Collections.Generic;

namespace SyreRix.Droid.Services.Extensions
{
    public static class JavaListExtensions
    {
        public static IList<T> ToList<T>(this Java.Lang.Object javaList) where T : class
        {
            var dotnetList = new List<T>();
            var collection = javaList as System.Collections.IEnumerable;
            if (collection is {})
                foreach (var item in collection)
                    dotnetList.Add(item as T);
            return dotnetList;
        }
    }
}
