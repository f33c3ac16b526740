/*
 * Lists every TModel document matched by the RavenDB index TIndex and returns them as a JSON array
 * of TResource. The descriptor holds an optional QueryCustomizer. The responder builds the index
 * query, applies that customizer, and lets each IQueryRule reshape the query further. It then
 * streams the results and maps each document in detailed mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Util;
using Pipefish;
using Raven.Client;
using Raven.Client.Indexes;
using Raven.Client.Linq;

namespace Octopus.Platform.Web.Api
{
    public class ListAllResponseDescriptor<TIndex, TModel, TResource> : ModelResponseDescriptor, ICustomQuery<TModel>, IListAll, IHaveRules<IQueryRule>
        where TIndex : AbstractIndexCreationTask, new()
        where TModel : IDocument
        where TResource : new()
    {
        public ListAllResponseDescriptor() : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        /// <summary>
        /// The customizer receives the Raven-typed query, so it can use Raven-specific operators.
        /// When it is null, the plain index query is used unchanged.
        /// </summary>
        public Func<IRavenQueryable<TModel>, IQueryable<TModel>> QueryCustomizer { get; set; }

        public class Responder : Responder<ListAllResponseDescriptor<TIndex, TModel, TResource>>
        {
            readonly IDocumentSession session;

            public Responder(IDocumentSession session)
            {
                this.session = session;
            }

            protected override Response Execute()
            {
                IQueryable<TModel> customizedResults = Options.QueryCustomizer == null ? session.Query<TModel, TIndex>() : Options.QueryCustomizer((IRavenQueryable<TModel>) (session.Query<TModel, TIndex>()));

                // Each rule's Customize gets the current query and its result replaces it, so
                // rules build on one another. If the rule pass yields a response, it is returned
                // before any query runs.
                var customizeResponse = ExecuteRules<IQueryRule>((c, r) => customizedResults = r.Customize(customizedResults, c));
                if (customizeResponse != null)
                    return customizeResponse;

                var resources = new List<TResource>();
                // Streaming reads the whole result set rather than one page. The using block
                // disposes the enumerator even if mapping throws.
                using (var results = session.Advanced.Stream(customizedResults))
                {
                    while (results.MoveNext())
                    {
                        var entity = results.Current.Document;
                        var resource = ResourceMapper.ConvertTo<TResource>(entity, ResourceMapperMode.Detailed);
                        // The mapper can return null, and such documents are left out, so the list
                        // may be shorter than the number of matches.
                        if (resource != null)
                            resources.Add(resource);
                    }
                }

                return Response.AsOctopusJson(resources);
            }
        }
    }
}
