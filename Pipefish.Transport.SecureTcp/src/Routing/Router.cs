/*
 * Maps a method and path to a handler and builds one ClientHandler that dispatches each request. A
 * route matches only the whole path, ignoring case, and the parameters dictionary is created empty
 * for each request. An unauthorized request reaches only a route added with allowUnauthorized;
 * otherwise it goes to the unauthorized handler, and an unmatched path goes to the not-found
 * handler. An exception goes to the error handler and is rethrown unless that handler returns
 * Handled.
 */
using Pipefish.Transport.SecureTcp.Server;

namespace Pipefish.Transport.SecureTcp.Routing
{
	using Diagnostics;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public delegate void RouteHandler(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response);

	public delegate Intervention ErrorHandler(IncomingRequest request, Exception exception, OutgoingResponse response);

	public enum Intervention { NotHandled, Handled }

	public class Router
	{
		private readonly List<RouteEntry> entries = new List<RouteEntry>();
		/// <summary>
		/// By default errors are left unhandled, and requests get the response's NotFound or
		/// Unauthorized.
		/// </summary>
		private static ErrorHandler defaultErrorHandler = (req, e, resp) => Intervention.NotHandled;
		private static RouteHandler defaultNotFoundHandler = (req, p, resp) => resp.NotFound();
		private static RouteHandler defaultUnauthorizedHandler = (req, p, resp) => resp.Unauthorized();

		public void Add(Method method, string route, RouteHandler handler, bool allowUnauthorized = false)
		{
			if (route == null) throw new ArgumentNullException("route");
			if (handler == null) throw new ArgumentNullException("handler");
			if (!route.StartsWith("/")) throw new ArgumentException ("Route strings must start with /");

			Log.DebugFormat("Adding {0} route: {1}", method.ToString().ToUpperInvariant(), route);
			if (allowUnauthorized)
			{
				Log.Debug("Route allows unauthorized access");
			}

			this.entries.Add(new RouteEntry(method, route, handler, allowUnauthorized));
		}

		public ErrorHandler ErrorHandler
		{
			get;
			set;
		}

		public RouteHandler NotFoundHandler
		{
			get;
			set;
		}

		public RouteHandler UnauthorizedHandler
		{
			get;
			set;
		}

		public ClientHandler BuildClientHandler()
		{
			// The handlers are read once here, so setting the properties later does not change
			// this ClientHandler, though routes added later are still found.
			ErrorHandler errorHandler = ErrorHandler ?? defaultErrorHandler;

			RouteHandler notFoundHandler = NotFoundHandler ?? defaultNotFoundHandler;

			RouteHandler unauthorizedHandler = UnauthorizedHandler ?? defaultUnauthorizedHandler;

			return new ClientHandler((request, response) =>
			{
				try
				{
					Log.DebugFormat("Routing {0} request for {1}...", request.Method, request.RawUrl);

					Dictionary<string, string> parameters = new Dictionary<string, string>();

					string path = request.RawUrl.IsAbsoluteUri ? request.RawUrl.AbsolutePath : request.RawUrl.ToString();
					RouteEntry entry = FindRoute(request.Method, path);

					if (entry != null)
					{
						Log.Debug("Found handler.");

						if (!request.IsAuthorized && !entry.AllowUnauthorized)
						{
							Log.DebugFormat("Request is not authorized.");
							unauthorizedHandler(request, parameters, response);
						}
						else
						{
							entry.Handler(request, parameters, response);
						}
					}
					else
					{
						Log.DebugFormat("No handler found for path {0}.", path);
						notFoundHandler(request, parameters, response);
					}
				}
				catch (Exception exception)
				{
					Intervention intervention = errorHandler(request, exception, response);
					if (intervention != Intervention.Handled)
					{
						throw;
					}
				}
			});
		}

		private RouteEntry FindRoute(Method method, string path)
		{
			// If the same method and route are added twice, in any letter case, SingleOrDefault
			// throws for that path, and the exception goes to the error handler.
			return this.entries.SingleOrDefault(e => e.Method == method && (string.Compare(e.Route, path, StringComparison.OrdinalIgnoreCase) == 0));
		}
	}
}
