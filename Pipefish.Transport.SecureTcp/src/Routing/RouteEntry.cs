/*
 * Immutable record of one route: the method and path string, the handler to invoke, and a flag
 * saying whether requests that failed authorization may reach it.
 */
using Pipefish.Transport.SecureTcp.Server;

namespace Pipefish.Transport.SecureTcp.Routing
{
	internal class RouteEntry
	{
		private readonly Method method;
		private readonly string route;
		private readonly RouteHandler handler;
		private readonly bool allowUnauthorized;

		/// <summary>
		/// Stores the arguments as given; none of them is checked for null.
		/// </summary>
		public RouteEntry(Method method, string route, RouteHandler handler, bool allowUnauthorized)
		{
			this.method = method;
			this.route = route;
			this.handler = handler;
			this.allowUnauthorized = allowUnauthorized;
		}

		public Method Method
		{
			get { return this.method; }
		}

		public string Route
		{
			get { return this.route; }
		}

		public RouteHandler Handler
		{
			get { return this.handler; }
		}

		public bool AllowUnauthorized
		{
			get { return this.allowUnauthorized; }
		}
	}
}
