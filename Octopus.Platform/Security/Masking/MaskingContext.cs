using System.Collections.Generic;
using System.Linq;

namespace Octopus.Platform.Security.Masking
{
    /// <summary>
    /// The sensitive values that must not appear in what the server writes out.
    /// </summary>
    public class MaskingContext
    {
        public static readonly MaskingContext Permanent = new MaskingContext();

        readonly HashSet<string> instances = new HashSet<string>();

        public void MaskInstancesOf(string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            lock (instances) instances.Add(value);
        }

        public string Mask(string text)
        {
            lock (instances)
                return instances.OrderByDescending(i => i.Length).Aggregate(text, (masked, instance) => masked.Replace(instance, "********"));
        }
    }
}
