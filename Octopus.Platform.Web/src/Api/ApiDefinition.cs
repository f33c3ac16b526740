/*
 * Base class for API definitions. Subclasses declare routes through five verb builders, and all of
 * them share CaptureOperation as their callback. Each route registered through a builder is stored
 * as an OperationDescription holding the method, route and response descriptor. GetOperations then
 * exposes the accumulated list. The generic factory methods only construct response descriptors,
 * each with its own defaults. Nothing reaches the list until a descriptor is handed to a builder
 * and the builder invokes the callback, so the list reflects the order in which routes were
 * declared.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Security;
using Octopus.Platform.Security;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Security;
using Raven.Client.Indexes;

namespace Octopus.Platform.Web.Api
{
    public abstract class ApiDefinition
    {
        /// <summary>
        /// All five builders are created in the constructor and feed the same descriptions list, so
        /// the list interleaves verbs in declaration order.
        /// </summary>
        readonly ConventionalRouteBuilder getVerb;
        readonly ConventionalRouteBuilder putVerb;
        readonly ConventionalRouteBuilder postVerb;
        readonly ConventionalRouteBuilder deleteVerb;
        readonly ConventionalRouteBuilder optionsVerb;
        /// <summary>
        /// Registrations only append: the same route and method added twice are stored twice.
        /// </summary>
        readonly List<OperationDescription> descriptions = new List<OperationDescription>();

        protected ApiDefinition()
        {
            getVerb = new ConventionalRouteBuilder("GET", CaptureOperation);
            putVerb = new ConventionalRouteBuilder("PUT", CaptureOperation);
            postVerb = new ConventionalRouteBuilder("POST", CaptureOperation);
            deleteVerb = new ConventionalRouteBuilder("DELETE", CaptureOperation);
            optionsVerb = new ConventionalRouteBuilder("OPTIONS", CaptureOperation);
        }

        /// <summary>
        /// The same builder instance is returned on every access, so repeated calls keep adding to
        /// one list.
        /// </summary>
        protected ConventionalRouteBuilder Get
        {
            get { return getVerb; }
        }

        protected ConventionalRouteBuilder Put
        {
            get { return putVerb; }
        }

        protected ConventionalRouteBuilder Post
        {
            get { return postVerb; }
        }

        protected ConventionalRouteBuilder Delete
        {
            get { return deleteVerb; }
        }

        protected ConventionalRouteBuilder Options
        {
            get { return optionsVerb; }
        }

        /// <summary>
        /// Every factory returns a new, unshared descriptor, so its settings can be changed freely
        /// before the descriptor is registered.
        /// </summary>
        protected IndexResponseDescriptor<TIndex, TModel, TResource> Index<TIndex, TModel, TResource>()
            where TIndex : AbstractIndexCreationTask, new()
            where TResource : new()
        {
            return new IndexResponseDescriptor<TIndex, TModel, TResource>();
        }

        protected ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> ChildIndex<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>()
            where TIndex : AbstractIndexCreationTask, new() 
            where TParentModel : class
            where TResource : new()
        {
            return new ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>();
        }

        protected ListAllResponseDescriptor<TIndex, TModel, TResource> ListAll<TIndex, TModel, TResource>()
            where TIndex : AbstractIndexCreationTask, new() 
            where TModel : IDocument
            where TResource : class, new()
        {
            return new ListAllResponseDescriptor<TIndex, TModel, TResource>();
        }

        protected LoadResponseDescriptor<TModel, TResource> Load<TModel, TResource>()
            where TModel : class
            where TResource : new()
        {
            return new LoadResponseDescriptor<TModel, TResource>();
        }

        protected LoadByIdOrSlugResponseDescriptor<TModel, TResource> LoadByIdOrSlug<TModel, TResource>()
            where TModel : class, IHaveSlug
            where TResource : new()
        {
            return new LoadByIdOrSlugResponseDescriptor<TModel, TResource>();
        }

        protected CreateResponseDescriptor<TModel, TResource> Create<TModel, TResource>()
            where TModel : class, new()
            where TResource : IResource, new()
        {
            return new CreateResponseDescriptor<TModel, TResource>();
        }

        protected DeleteOnBackgroundResponseDescriptor<TModel, TResource> DeleteOnBackground<TModel, TResource>()
           where TModel : class, new()
           where TResource : IResource, new()
        {
            return new DeleteOnBackgroundResponseDescriptor<TModel, TResource>();
        }


        protected ModifyResponseDescriptor<TModel, TResource> Modify<TModel, TResource>()
            where TModel : class, new()
            where TResource : IResource, new()
        {
            return new ModifyResponseDescriptor<TModel, TResource>();
        }

        /// <summary>
        /// Only the resource type is passed in; the responder type is carried by the descriptor's
        /// own generic argument.
        /// </summary>
        protected CustomActionResponseDescriptor<TResponder> CustomAction<TResource, TResponder>()
            where TResource : IResource, new()
            where TResponder : CustomActionResponder<TResponder>
        {
            return new CustomActionResponseDescriptor<TResponder>(typeof(TResource));
        }

        protected CustomQueryResponseDescriptor<TResponder> CustomQuery<TResource, TResponder>()
            where TResource : IResource, new()
            where TResponder : CustomQueryResponder<TResponder>
        {
            return new CustomQueryResponseDescriptor<TResponder>(typeof(TResource));
        }

        /// <summary>
        /// Returns a descriptor for routes that are declared but not supported.
        /// </summary>
        protected NotSupportedResponseDescriptor NotSupported()
        {
            return new NotSupportedResponseDescriptor();
        }

        protected FileResponseDescriptor<TResponder> File<TResponder>()
            where TResponder : FileResponder<TResponder>
        {
            return new FileResponseDescriptor<TResponder>();
        }

        /// <summary>
        /// This is the only place operations are recorded. It is reached solely through the verb
        /// builders' callback and performs no validation of route or method.
        /// </summary>
        void CaptureOperation(string method, string route, IResponseDescriptor responseDescriptor)
        {
            var description = new OperationDescription
            {
                Route = route,
                Method = method,
                ResponseDescriptor = responseDescriptor
            };

            descriptions.Add(description);
        }

        public IList<OperationDescription> GetOperations()
        {
            // The read-only wrapper is a view over the live list, so routes registered later still
            // appear through a previously returned result.
            return descriptions.AsReadOnly();
        }
    }
}
