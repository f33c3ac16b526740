/*
 * Adds each item of a sequence to any ICollection in turn.
 */
using System.Collections.Generic;

namespace Octopus.Platform.Util
{
    public static class CollectionExtensions
    {
        public static void AddRange<TElement>(this ICollection<TElement> collection, IEnumerable<TElement> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}
