/*
 * A case-insensitive string set: every constructor ends up on the ordinal ignore-case comparer, so
 * "Projects-1" and "projects-1" count as one entry.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Platform.Model
{
    /// <summary>
    /// A set of document ids or names, compared without regard to case.
    /// </summary>
    public class ReferenceCollection : HashSet<string>
    {
        public ReferenceCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ReferenceCollection(IEnumerable<string> items)
            : base(items, StringComparer.OrdinalIgnoreCase)
        {
        }

        public ReferenceCollection(string item)
            : this()
        {
            Add(item);
        }

        public ReferenceCollection Clone()
        {
            return new ReferenceCollection(this);
        }

        public void ReplaceAll(IEnumerable<string> items)
        {
            // Copies the items before clearing, so passing this same collection still works; null
            // becomes an empty replacement.
            var replacements = new List<string>(items ?? new string[0]);
            Clear();
            UnionWith(replacements);
        }

        public override string ToString()
        {
            // Joins entries with ", "; an empty set gives an empty string.
            return string.Join(", ", this);
        }
    }
}
