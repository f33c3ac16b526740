// Stand-in for the RavenDB unique constraints bundle (not served at this version): the attributes
// that mark a constrained property.
using System;

namespace Raven.Client.UniqueConstraints
{
    [AttributeUsage(AttributeTargets.Property)]
    public class UniqueConstraintAttribute : Attribute
    {
        public bool CaseInsensitive { get; set; }
    }

    /// <summary>
    /// The message a rejected save carries; {0} is the constrained value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UniqueConstraintMessageAttribute : Attribute
    {
        public UniqueConstraintMessageAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
