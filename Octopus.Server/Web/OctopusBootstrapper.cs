/*
 * Hooks the server's Autofac container into Nancy. The application container gets the API
 * definitions and the Autofac container itself. Each request gets its own lifetime scope, kept in
 * the context items, which resolves the authenticator for the caller. That scope is disposed after
 * the response, or when an error occurs; an error is then turned into a status code and message.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web.Api;
using Octopus.Platform.Web.Json;
using Octopus.Platform.Web.Security;
using Raven.Abstractions.Exceptions;

namespace Octopus.Server.Web
{
    /// <summary>
    /// Nancy's start for the API: a lifetime scope of the server's container for each request,
    /// the request's principal from its API key, errors answered as the API's error responses,
    /// and no plain JSON serializer (AsOctopusJson only).
    /// </summary>
    public class OctopusBootstrapper : DefaultNancyBootstrapper
    {
        /// <summary>
        /// Key of the request's lifetime scope in NancyContext.Items.
        /// </summary>
        public const string LifetimeScopeKey = "Octopus.LifetimeScope";

        readonly ILifetimeScope container;

        public OctopusBootstrapper(ILifetimeScope container)
        {
            this.container = container;
        }

        protected override NancyInternalConfiguration InternalConfiguration
        {
            get { return NancyInternalConfiguration.WithOverrides(c => c.Serializers = new List<Type> { typeof(DoNotUseJsonNetSerializer) }); }
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer nancyContainer)
        {
            base.ConfigureApplicationContainer(nancyContainer);
            // The API definitions are resolved once from the root container and registered in
            // Nancy's container as that single instance.
            nancyContainer.Register(container.Resolve<IEnumerable<ApiDefinition>>());
            nancyContainer.Register(container);
        }

        protected override void RequestStartup(TinyIoCContainer requestContainer, IPipelines pipelines, NancyContext context)
        {
            // The scope is begun before authentication, so the Authenticator is resolved from, and
            // shares, this request's scope.
            var scope = container.BeginLifetimeScope();
            context.Items[LifetimeScopeKey] = scope;
            context.CurrentUser = scope.Resolve<Authenticator>().Authenticate(context.Request);

            pipelines.AfterRequest.AddItemToEndOfPipeline(c => scope.Dispose());
            // The error handler also disposes the scope, so a request that throws still releases
            // it, then answers with the mapped error response.
            pipelines.OnError.AddItemToEndOfPipeline((c, error) =>
            {
                scope.Dispose();
                return ToResponse(error);
            });
        }

        static Response ToResponse(Exception error)
        {
            // A single exception wrapped in an AggregateException is unwrapped before matching.
            // With two or more inner exceptions, the aggregate itself reaches the final case and
            // becomes a 500.
            if (error is AggregateException && ((AggregateException)error).InnerExceptions.Count == 1)
                error = ((AggregateException)error).InnerException;
            if (error is ResourceNotFoundException)
                return ErrorResponse.FromMessage(HttpStatusCode.NotFound, error.Message);
            if (error is OctopusSecurityException)
                return ErrorResponse.FromMessage(HttpStatusCode.Forbidden, error.Message, ((OctopusSecurityException)error).HelpText);
            if (error is OperationVetoedException)
                return ErrorResponse.FromMessage(HttpStatusCode.BadRequest, error.Message);
            return ErrorResponse.FromMessage(HttpStatusCode.InternalServerError, error.Message);
        }
    }
}
