/*
 * Serves one page of child records belonging to a parent loaded from the route id. The descriptor
 * holds the configuration: page size, link template, a parent-dependent filter, an include
 * selector and an optional query customizer. Its Responder loads the parent and queries the index
 * with the filter. It applies the customizer and any query rules, then takes a skip/take page.
 * Finally it loads each child document by the id the include selector reads from its index row.
 * The response is the collection plus self, template and pagination links built from the query's
 * total count.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Nancy;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Security;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Paging;
using Raven.Client;
using Raven.Client.Indexes;
using Raven.Client.Linq;

namespace Octopus.Platform.Web.Api
{
    public class ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> : ModelResponseDescriptor, IPaginated, ICustomQuery<TIndexResult>, IHaveRules<IQueryRule>
        where TIndex : AbstractIndexCreationTask, new()
        where TParentModel : class
        where TResource : new()
    {
        /// <summary>
        /// The page size defaults to 30. Both the child and parent resource types are registered on
        /// the descriptor.
        /// </summary>
        public ChildIndexResponseDescriptor() : base(typeof(TIndexResult), typeof(Responder))
        {
            ItemsPerPage = 30;
            ResourceTypes.Add(typeof(TResource));
            ResourceTypes.Add(typeof(TParentResource));
        }

        public int ItemsPerPage { get; set; }
        public string LinkTemplate { get; set; }
        /// <summary>
        /// The filter receives the loaded parent, so the predicate can depend on that parent's
        /// values.
        /// </summary>
        public Func<TParentModel, Expression<Func<TIndexResult, bool>>> Filter { get; set; }
        /// <summary>
        /// This selector picks the child document id out of each index row. It is used both for the
        /// database include and for the per-row load, so it must be set.
        /// </summary>
        public Expression<Func<TIndexResult, object>> Include { get; set; }
        public Func<IRavenQueryable<TIndexResult>, IQueryable<TIndexResult>> QueryCustomizer { get; set; }

        public class Responder : Responder<ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>>
        {
            readonly IDocumentSession session;

            public Responder(IDocumentSession session)
            {
                this.session = session;
            }

            protected override Response Execute()
            {
                // Skip defaults to 0 when the query string has no value.
                var skip = QueryString("skip", 0);
                var linkTemplate = Options.LinkTemplate;
                string id = Parameters.id;
                var parent = session.LoadRequired<TParentModel>(id);

                var filterCompiled = Options.Filter(parent);
                // The include selector is compiled once per request so ids can be read from
                // materialised rows in memory.
                var includeCompiled = Options.Include.Compile();
                RavenQueryStatistics statistics;
                IRavenQueryable<TIndexResult> results = session
                    .Query<TIndexResult, TIndex>()
                    .Where(filterCompiled)
                    .Include(Options.Include)
                    .Statistics(out statistics);

                // When the index rows are not the stored child model, results are read as
                // projections of the index fields.
                if (typeof(TIndexResult) != typeof(TChildModel))
                {
                    results = results.AsProjection<TIndexResult>();
                }

                var customizedResults = (Options.QueryCustomizer != null ? Options.QueryCustomizer(results) : results);
                // Each query rule may wrap the query. If any rule sets a response, that response
                // is returned and the page is never executed.
                var customResponse = ExecuteRules<IQueryRule>((c, r) => customizedResults = r.Customize(customizedResults, c));
                if (customResponse != null)
                {
                    return customResponse;
                }

                // The query runs at the first ToList, which also fills the statistics. The loads
                // afterwards find the included documents already in the session. With skip 30 and
                // 30 items per page, index rows 31 to 60 are returned.
                var resultDocuments = customizedResults
                    .Skip(skip)
                    .Take(Options.ItemsPerPage)
                    .ToList()
                    .Select(r => session.Load<TChildModel>((string)includeCompiled(r)))
                    .ToList();

                // The self link omits skip and the template link omits it too. Pagination links
                // are generated from the current skip, the page size and the total result count.
                return Response.AsOctopusJson(this.Collection<TResource>(resultDocuments, Options.ItemsPerPage, statistics, Octopus.Client.Model.LinkCollection.Self(ResolveLink(linkTemplate, new { parentId = id, skip = (string)null }))
                            .Add("Template", ResolveLink(linkTemplate, new { parentId = id }))
                            .Pagination(i => ResolveLink(linkTemplate, new { parentId = id, skip = i}), skip, Options.ItemsPerPage, statistics.TotalResults)), HttpStatusCode.OK);
            }
        }
    }
}
