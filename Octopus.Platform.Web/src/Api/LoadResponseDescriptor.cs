/*
 * Serves a single document as TResource, with conditional GET support. Execute loads the document
 * through the overridable TryLoadDocument and treats a document pending deletion as not found. A
 * first ILoadRule pass only decides whether ETags may be used. After the If-None-Match check, the
 * document is mapped, a second rule pass calls Loaded, and the JSON is sent with an ETag header
 * when allowed.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Util;
using Pipefish;
using Raven.Client;

namespace Octopus.Platform.Web.Api
{
    public class LoadResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IHaveRules<ILoadRule> where TModel : class where TResource : new()
    {
        /// <summary>
        /// The protected constructor lets subclasses register their own responder type.
        /// </summary>
        protected LoadResponseDescriptor(Type responderType) : base(typeof(TModel), responderType)
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public LoadResponseDescriptor() : this(typeof(Responder))
        {
        }

        public class Responder : Responder<LoadResponseDescriptor<TModel, TResource>>
        {
            readonly IDocumentSession session;

            public Responder(IDocumentSession session)
            {
                this.session = session;
            }

            protected override Response Execute()
            {
                TModel document;
                Response loadDocumentResponse;
                if (!TryLoadDocument(out document, out loadDocumentResponse))
                    return loadDocumentResponse;

                // A document deleted earlier in this session but not yet committed is reported as
                // missing.
                if (session.IsMarkedForDeletion(document))
                    throw new ResourceNotFoundException();

                var etag = session.Advanced.GetEtagFor(document).ToString();
                // Only the first If-None-Match value is compared. It is null when the header is
                // absent.
                var requestEtag = Request.Headers["If-None-Match"].FirstOrDefault();

                var canUseEtag = true;

                // This pass runs before mapping. Any one rule with InvalidatesETag set disables
                // both the 304 reply and the ETag header.
                var response = ExecuteRules<ILoadRule>((ctx, rule) =>
                {
                    if (rule.InvalidatesETag)
                        canUseEtag = false;
                });

                if (response != null)
                    return response;

                // Returning 304 here skips the resource conversion and the Loaded rules.
                if (canUseEtag && ETagHelper.Matches(requestEtag, etag))
                    return ETagHelper.NotModified();

                var resource = ResourceMapper.ConvertTo<TResource>(document, ResourceMapperMode.Detailed);

                // Loaded sees both the document and the mapped resource, and can supply its own
                // response instead.
                response = ExecuteRules<ILoadRule>((ctx, rule) => rule.Loaded(document, resource, ctx));
                if (response != null)
                    return response;

                var r = Response.AsOctopusJson(resource);
                // Without an ETag header, clients get no value to send back as If-None-Match.
                if (canUseEtag)
                    r = r.WithHeader("ETag", ETagHelper.GetDynamicContentETag(etag));

                return r;
            }

            /// <summary>
            /// Subclasses override this to change how the document is found. Returning false makes
            /// Execute return errorResponse.
            /// </summary>
            protected virtual bool TryLoadDocument(out TModel document, out Response errorResponse)
            {
                string id = Parameters.Id;
                if (string.IsNullOrWhiteSpace(id))
                {
                    document = default(TModel);
                    errorResponse = ErrorResponse.BadRequest("No ID was provided.");
                    return false;
                }

                errorResponse = null;
                document = session.LoadRequired<TModel>(id);

                return true;
            }
        }
    }
}
