/*
 * Serves a paged list of TModel queried through the index TIndex and converted to TResource. The
 * query first passes through the optional QueryCustomizer, then through the IQueryRule rules,
 * before skip and page size are applied. A rule response ends the request. The reply carries Self,
 * Template and pagination links built from LinkTemplate.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Web.Paging;
using Raven.Client;
using Raven.Client.Indexes;
using Raven.Client.Linq;

namespace Octopus.Platform.Web.Api
{
    public class IndexResponseDescriptor<TIndex, TModel, TResource> : ModelResponseDescriptor, IPaginated, ICustomQuery<TModel>, IHaveRules<IQueryRule>
        where TIndex : AbstractIndexCreationTask, new()
        where TResource : new()
    {
        public IndexResponseDescriptor()
            : base(typeof(TModel), typeof(Responder))
        {
            // The page size defaults to 30 unless a caller sets ItemsPerPage.
            ItemsPerPage = 30;
            ResourceTypes.Add(typeof (TResource));
        }

        public int ItemsPerPage { get; set; }
        public string LinkTemplate { get; set; }
        public Func<IRavenQueryable<TModel>, IQueryable<TModel>> QueryCustomizer { get; set; }

        public class Responder : Responder<IndexResponseDescriptor<TIndex, TModel, TResource>>
        {
            readonly IDocumentSession session;

            public Responder(IDocumentSession session)
            {
                this.session = session;
            }

            protected override Response Execute()
            {
                // skip defaults to 0; for example, skip=60 with 30 per page returns items 61 to 90
                // of the customized query.
                var skip = QueryString("skip", 0);
                var linkTemplate = Options.LinkTemplate;

                RavenQueryStatistics statistics;
                var results = session.Query<TModel, TIndex>().Statistics(out statistics);
                var customizedResults = Options.QueryCustomizer != null ? Options.QueryCustomizer(results) : results;

                var response = ExecuteRules<IQueryRule>((c, r) => { customizedResults = r.Customize(customizedResults, c); });
                if (response != null) return response;

                var items = customizedResults.Skip(skip).Take(Options.ItemsPerPage).ToList();

                // Self resolves the template with skip cleared, and Template leaves it unfilled.
                // Pagination links are built from skip, the page size and TotalResults taken from
                // the query statistics.
                return Response.AsOctopusJson(Collection<TResource>(items, Options.ItemsPerPage, statistics, LinkCollection.Self(ResolveLink(linkTemplate, new { skip = (string)null })).Add("Template", ResolveLink(linkTemplate, null)).Pagination(i => ResolveLink(linkTemplate, new { skip = i }), skip, Options.ItemsPerPage, statistics.TotalResults)));
            }
        }
    }
}
