/*
 * Pipeline hooks and responders for Nancy requests. Before rules yield a Task of a Response and
 * after rules a plain Task, and both take the NancyContext and a cancellation token. A responder
 * turns a descriptor, which names its responder type, into a Response, drawing on the services
 * bundled in IResponderContext.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Nancy;
using Octopus.Platform.Util;

namespace Octopus.Platform.Web.Api
{
    public delegate void CaptureResponderDelegate(string method, string route, IResponseDescriptor operation);

    public interface IPipelineAfterRule
    {
        Task After(NancyContext context, CancellationToken cancellationToken);
    }

    public interface IPipelineBeforeRule
    {
        Task<Response> Before(NancyContext context, CancellationToken cancellationToken);
    }

    public interface IResponseDescriptor
    {
        Type GetResponderType();
    }

    public interface IResponderContext
    {
        IResourceMapper ResourceMapper { get; set; }
        Nancy.Validation.IModelValidatorLocator ValidatorLocator { get; set; }
        Nancy.ModelBinding.IModelBinderLocator ModelBinderLocator { get; set; }
        IResponseFormatter Response { get; set; }
        ILifetimeScope LifetimeScope { get; set; }
        Nancy.ViewEngines.IViewFactory ViewFactory { get; set; }
    }

    /// <summary>
    /// TDescriptor is contravariant, so a responder for a base descriptor type can serve derived
    /// descriptors.
    /// </summary>
    public interface IResponder<in TDescriptor> where TDescriptor : IResponseDescriptor
    {
        Response Respond(TDescriptor options, NancyContext context);
    }
}
