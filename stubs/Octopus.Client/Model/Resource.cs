// Stand-in for the HTTP API client library: the resource base types, links and collections.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Client.Model
{
    public interface IResource
    {
        string Id { get; set; }
        LinkCollection Links { get; set; }
    }

    public interface IAuditedResource
    {
        string LastModifiedBy { get; set; }
        DateTimeOffset? LastModifiedOn { get; set; }
    }

    public abstract class Resource : IResource, IAuditedResource
    {
        protected Resource()
        {
            Links = new LinkCollection();
        }

        public string Id { get; set; }
        public LinkCollection Links { get; set; }
        public string LastModifiedBy { get; set; }
        public DateTimeOffset? LastModifiedOn { get; set; }
    }

    /// <summary>
    /// Named links; an href starting with "~" is relative to the server's base path.
    /// </summary>
    public class LinkCollection : Dictionary<string, string>
    {
        public LinkCollection()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public static LinkCollection Self(string href)
        {
            return new LinkCollection().Add("Self", href);
        }

        public new LinkCollection Add(string name, string href)
        {
            this[name] = href;
            return this;
        }
    }

    public class ResourceCollection<TResource> : Resource
    {
        public ResourceCollection(IEnumerable<TResource> items, LinkCollection links)
        {
            Items = items.ToList();
            Links = links;
        }

        public IList<TResource> Items { get; private set; }
        public bool IsStale { get; set; }
        public int TotalResults { get; set; }
        public int ItemsPerPage { get; set; }
    }

    public enum MachineModelStatus
    {
        Online,
        Offline,
        Unknown,
        Inconsistent,
        Disabled
    }

    public class ReferenceDataItem
    {
        public ReferenceDataItem(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }

    public class NamedReferenceItem
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Names by id.
    /// </summary>
    public class NamedReferenceItemCollection : List<NamedReferenceItem>
    {
    }

    /// <summary>A resource property that a request may change.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WriteableAttribute : Attribute { }

    /// <summary>A resource property that a request may set when it creates the document.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class WriteableOnCreateAttribute : Attribute { }

    /// <summary>A resource property that is never read back from the document.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NotReadableAttribute : Attribute { }

    /// <summary>A string property trimmed when written.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TrimAttribute : Attribute { }

    /// <summary>A string property normalized when written.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NormalizeAttribute : Attribute { }

    /// <summary>A squid: normalized and upper-cased when written.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SquidAttribute : Attribute { }
}
