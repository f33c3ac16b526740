/*
 * Exposes the NancyContext supplied at construction through ICurrentRequest; the context is stored
 * as given and never replaced.
 */
using Nancy;

namespace Octopus.Platform.Web.Json
{
    public class CurrentRequest : ICurrentRequest
    {
        readonly NancyContext nancyContext;

        public CurrentRequest(NancyContext nancyContext)
        {
            this.nancyContext = nancyContext;
        }

        public NancyContext NancyContext
        {
            get { return nancyContext; }
        }
    }
}
