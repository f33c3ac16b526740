using System;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// Describes a query responder which does not correspond to a document but rather to a compsite resource
    /// </summary>
    /// <typeparam name="TActionResponder"></typeparam>
    public class CustomQueryResponseDescriptor<TActionResponder> : ResponseDescriptor, IPaginated
        where TActionResponder : CustomQueryResponder<TActionResponder>
    {
        /// <summary>
        /// Instantisate a new descriptor
        /// </summary>
        /// <param name="resourceType"></param>
        public CustomQueryResponseDescriptor(Type resourceType)
            : base(typeof(TActionResponder))
        {
            ResourceTypes.Add(resourceType);
            ItemsPerPage = 30;
        }

        /// <summary>
        /// Implicitly implementing IPaginated
        /// </summary>
        public int ItemsPerPage { get; set; }

        /// <summary>
        /// Implicitly implementing IPaginated
        /// </summary>
        public string LinkTemplate { get; set; }
    }
}
