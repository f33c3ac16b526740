using System;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// Describes a controller which doesn't specifically operate on a model,such as
    /// import or export or copy or synchronize operations
    /// </summary>
    /// <typeparam name="TActionResponder"></typeparam>
    public class CustomActionResponseDescriptor<TActionResponder> : ResponseDescriptor
        where TActionResponder : CustomActionResponder<TActionResponder>
    {
        /// <summary>
        /// Instantiate a new descriptor
        /// </summary>
        /// <param name="resourceType"></param>
        public CustomActionResponseDescriptor(Type resourceType)
            :base(typeof(TActionResponder))
        {
            ResourceTypes.Add(resourceType);
        }
    }
}
