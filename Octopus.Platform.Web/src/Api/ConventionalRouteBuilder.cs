using Octopus.Platform.Util;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// This class is the mechanism by which descriptors are associated with HTTP routes
    /// </summary>
    public class ConventionalRouteBuilder
    {
        private readonly string method;
        private readonly CaptureResponderDelegate handler;

        /// <summary>
        /// Instantiate a ConventionalRouteBuilder
        /// </summary>
        /// <param name="method">The HTTP method this route handles, such as "get" or "post"</param>
        /// <param name="handler">The handler which this route and descriptor ultimately calls into</param>
        public ConventionalRouteBuilder(string method, CaptureResponderDelegate handler)
        {
            this.method = method;
            this.handler = handler;
        }

        /// <summary>
        /// A simple indexer so we can declaratively define routes and descriptros together
        /// </summary>
        /// <param name="route">Route to match, such as "/api/server"</param>
        /// <returns>The response descriptor that will be used to process the request</returns>
        public IResponseDescriptor this[string route]
        {
            set { handler(method, route, value); }
        }
    }
}
