/*
 * Clears the injected principal cache after the request is handled, whatever response it produced.
 * PrincipalCache must be set before After runs, or the call throws NullReferenceException.
 */
using Nancy;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web.Api;
using Raven.Json.Linq;

namespace Octopus.Platform.Web.Security
{
    public class PrincipalCacheIsInvalidated : IAfterRule
    {
        public string Description
        {
            get { return ""; }
        }

        public IPrincipalCache PrincipalCache { get; set; }

        public void After(Response result, ISpecialRuleContext context)
        {
            PrincipalCache.Invalidate();
        }
    }
}
