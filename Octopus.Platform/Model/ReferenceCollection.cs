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

        public override string ToString()
        {
            return string.Join(", ", this);
        }
    }
}
