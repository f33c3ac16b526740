/*
 * Loads one document by its ID or by its slug. It reuses the load, deletion check, ETag and rule
 * pipeline of LoadResponseDescriptor and replaces only the lookup step.
 */
using Nancy;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Persistence;
using Raven.Client;
using Raven.Client.UniqueConstraints;

namespace Octopus.Platform.Web.Api
{
    public class LoadByIdOrSlugResponseDescriptor<TModel, TResource> : LoadResponseDescriptor<TModel, TResource> where TModel : class, IHaveSlug where TResource : new()
    {
        /// <summary>
        /// Inside this class, Responder names the nested class below, so the base receives this
        /// derived responder type.
        /// </summary>
        public LoadByIdOrSlugResponseDescriptor()
            : base(typeof(Responder))
        {
        }

        /// <summary>
        /// The new class hides the base Responder, while the base's Execute still calls the
        /// overridden TryLoadDocument.
        /// </summary>
        public new class Responder : LoadResponseDescriptor<TModel, TResource>.Responder
        {
            private readonly IDocumentSession session;

            public Responder(IDocumentSession session)
                : base(session)
            {
                this.session = session;
            }

            protected override bool TryLoadDocument(out TModel document, out Response errorResponse)
            {
                string idOrSlug = Parameters.IdOrSlug;
                // A blank value returns false with a Bad Request response, and Execute returns
                // that response.
                if (string.IsNullOrWhiteSpace(idOrSlug))
                {
                    document = default(TModel);
                    errorResponse = ErrorResponse.BadRequest("No ID or slug was provided.");
                    return false;
                }

                // The value is tried as an ID first. Load<object> with "as" turns a document of
                // another type into null instead of a cast failure. The unique slug constraint is
                // then tried, so "my-project" misses as an ID and is found by slug.
                document = session.Load<object>(idOrSlug) as TModel ?? session.LoadByUniqueConstraint<TModel>(m => m.Slug, idOrSlug);
                // Not found throws instead of returning an error response.
                if (document == null)
                    throw new ResourceNotFoundException(idOrSlug);

                errorResponse = null;
                return true;
            }
        }
    }
}
