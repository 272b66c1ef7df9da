// Replaces the maker's ToolBox library (not available).
using System;
using System.Collections.Generic;

namespace ToolBox
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Calls action with each item and its index.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            int index = 0;
            foreach (T item in items)
                action(item, index++);
        }
    }
}
