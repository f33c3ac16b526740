/*
 * A header map whose keys compare case-insensitively, with lookups that return null instead of
 * throwing.
 */
using System;
using System.Collections.Generic;

namespace Pipefish.Transport.SecureTcp
{
    public class HeaderDictionary : Dictionary<string, string>
    {
        public HeaderDictionary() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public string Get(string name)
        {
            string value;
            // A missing name leaves value at null, which Get returns.
            TryGetValue(name, out value);
            return value;
        }

        public long? GetInt64(string name)
        {
            var str = Get(name);
            if (str == null)
            {
                return null;
            }

            long val;
            // Non-numeric or out-of-range text also yields null, so callers cannot tell it apart
            // from an absent header.
            if (!Int64.TryParse(str, out val))
            {
                return null;
            }

            return val;
        }
    }
}
