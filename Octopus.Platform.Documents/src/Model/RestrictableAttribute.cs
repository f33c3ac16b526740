/*
 * Marks a property with a scope string that is fixed at construction and read back through Scope.
 */
using System;

namespace Octopus.Platform.Documents.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class RestrictableAttribute : Attribute
    {
        readonly string scope;

        public RestrictableAttribute(string scope)
        {
            this.scope = scope;
        }

        public string Scope { get { return scope; } }
    }
}
