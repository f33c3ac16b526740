/*
 * Declares two marker attributes with no data, one for properties and one for classes.
 */
using System;

namespace Octopus.Platform.Documents.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AuditRelatedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DetailsNotAuditedAttribute : Attribute {}
}
