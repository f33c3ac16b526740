/*
 * Registers a Nancy route for each operation of every API definition. Each route resolves the
 * descriptor's responder type from the request's Autofac lifetime scope and fills in the Nancy
 * services it uses. It then invokes the responder's Respond method by reflection with the
 * request's user set as the thread principal.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Threading;
using Autofac;
using Nancy;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;

namespace Octopus.Server.Web
{
    /// <summary>
    /// Serves every operation of the API definitions: each route is answered by its descriptor's
    /// responder, resolved in the request's lifetime scope.
    /// </summary>
    public class ApiModule : NancyModule
    {
        public ApiModule(IEnumerable<ApiDefinition> definitions)
        {
            foreach (var definition in definitions)
            {
                foreach (var operation in definition.GetOperations())
                {
                    var descriptor = operation.ResponseDescriptor;
                    // The descriptor is a fresh local on each pass, so each route's lambda keeps
                    // its own operation's descriptor.
                    Routes(operation.Method)[operation.Route] = parameters => Respond(descriptor);
                }
            }
        }

        /// <summary>
        /// Maps an upper-case method name to Nancy's route builder; any other name throws while the
        /// module is being built.
        /// </summary>
        RouteBuilder Routes(string method)
        {
            switch (method)
            {
                case "GET": return Get;
                case "PUT": return Put;
                case "POST": return Post;
                case "DELETE": return Delete;
                case "OPTIONS": return Options;
                default: throw new NotSupportedException("The method " + method + " is not supported.");
            }
        }

        Response Respond(IResponseDescriptor descriptor)
        {
            // The request's lifetime scope is read from the context items under the bootstrapper's
            // key.
            var scope = (ILifetimeScope)Context.Items[OctopusBootstrapper.LifetimeScopeKey];
            var responderType = descriptor.GetResponderType();
            var responder = scope.Resolve(responderType);
            var context = (IResponderContext)responder;
            context.LifetimeScope = scope;
            context.ResourceMapper = scope.Resolve<IResourceMapper>();
            context.ValidatorLocator = ValidatorLocator;
            context.ModelBinderLocator = ModelBinderLocator;
            context.Response = Response;
            context.ViewFactory = ViewFactory;
            var previous = Thread.CurrentPrincipal;
            // With no user that is an IPrincipal, an anonymous GenericPrincipal stands in, which
            // LastModifiedListener records as a null modifier.
            Thread.CurrentPrincipal = Context.CurrentUser as IPrincipal ?? new GenericPrincipal(new GenericIdentity(""), new string[0]);
            try
            {
                return (Response)responderType.GetMethod("Respond").Invoke(responder, new object[] { descriptor, Context });
            }
            catch (TargetInvocationException error)
            {
                // Rethrows the responder's own exception with its original stack trace, not the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
            finally
            {
                // Putting the previous principal back keeps this request's user from staying on
                // the thread after the request ends.
                Thread.CurrentPrincipal = previous;
            }
        }
    }
}
