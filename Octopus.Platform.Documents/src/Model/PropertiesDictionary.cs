/*
 * A dictionary of PropertyValue whose string keys use ordinal, case-insensitive comparison, so
 * "Name" and "name" are the same key.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Model
{
    /// <summary>
    /// Named property values, without regard to case.
    /// </summary>
    public class PropertiesDictionary : Dictionary<string, PropertyValue>
    {
        public PropertiesDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Copying a dictionary whose keys differ only by case throws ArgumentException, because
        /// those keys collide under this comparer.
        /// </summary>
        public PropertiesDictionary(IDictionary<string, PropertyValue> properties)
            : base(properties, StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
