/*
 * Adds ForEach to any sequence, calling action on each item in enumeration order.
 */
using System;
using System.Collections.Generic;

namespace RailworksProvider
{
    static class Extensions
    {
        internal static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
