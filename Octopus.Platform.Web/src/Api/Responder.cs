/*
 * Pipeline hooks and responders for Nancy requests. Before rules yield a Task of a Response and
 * after rules a plain Task, and both take the NancyContext and a cancellation token. A responder
 * turns a descriptor, which names its responder type, into a Response, drawing on the services
 * bundled in IResponderContext.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using Nancy.Session;
using Nancy.Validation;
using Nancy.ViewEngines;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Client.Serialization;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Security;
using Raven.Client;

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

    /// <summary>
    /// <para>A responder is executed in response to a certain HTTP request being received by the API. It handles the
    ///    transformation of input parameters as supplied by the API user into just the parameters that this specifc responder
    ///    is expecting; executes the operation; then transforms the results in a format suitable for returning to the API caller.
    /// </para>
    /// <para>All responders are registered in the IoC container.</para>
    /// </summary>
    /// <typeparam name="TDescriptor"></typeparam>
    public abstract class Responder<TDescriptor> : IResponder<TDescriptor>, IResponderContext where TDescriptor : ResponseDescriptor
    {
        private static readonly string[] JsonTypes = {"application/json", "text/json"};

        /// <summary>
        /// Derived classes need to implement this method which is called to execute the rule. At the time this method is executed,
        /// the Context and Parameters properties are both available to provide the content of the HTTP request as well as the
        /// parameters that have been automatically bound from the URI.
        /// </summary>
        /// <returns></returns>
        protected abstract Response Execute();

        /// <summary>
        /// The Nancy context object contains the original HTTP request and
        /// provides various helper methods for constructing the response, packaging up views, etc.
        /// </summary>
        protected NancyContext Context { get; private set; }

        /// <summary>
        /// This is where the model-specific ViewBag items are stored in an allocated, dynamic list
        /// </summary>
        protected dynamic ViewBag { get { return Context != null ? Context.ViewBag : null; } }

        /// <summary>
        /// This allows access to Session data in Nancy
        /// </summary>
        protected ISession Session { get { return Request.Session; } }

        /// <summary>
        /// Allows the definition of response types based on content negotiation
        /// </summary>
        protected Negotiator Negotiate { get { return new Negotiator(Context); } }

        /// <summary>
        /// The Autofac lifetime scope object, set immediately after instantiation
        /// </summary>
        public ILifetimeScope LifetimeScope { get; set; }

        /// <summary>
        /// Nancy response formatter, creates Response objects
        /// </summary>
        public IResponseFormatter Response { get; set; }

        /// <summary>
        /// Converts between Document and Resource representations
        /// </summary>
        public IResourceMapper ResourceMapper { get; set; }

        /// <summary>
        /// Validates Resource models
        /// </summary>
        public IModelValidatorLocator ValidatorLocator { get; set; }

        /// <summary>
        /// Locates the Nancy model binders
        /// </summary>
        public IModelBinderLocator ModelBinderLocator { get; set; }

        /// <summary>
        /// Gets the Nancy view factory
        /// </summary>
        public IViewFactory ViewFactory { get; set; }

        /// <summary>
        /// Gets the HTTP request
        /// </summary>
        protected Request Request { get { return Context.Request; } }

        /// <summary>
        /// Gets the URL parameters bound to this responder using the routes defined
        /// in the IResponseDescriptor. For example, a given route may contain {ServerKey}
        /// in the request. The resulting URL parameters object would hae a dynamic property
        /// called ServerKey.
        /// </summary>
        protected dynamic Parameters { get { return Context.Parameters; } }

        /// <summary>
        /// Gets the <see cref="IOctopusPrincipal"/> for the authenticated user, or null
        /// if no user is authenticated.
        /// </summary>
        protected IOctopusPrincipal OctopusPrincipal { get { return Context.CurrentUser as IOctopusPrincipal; } }

        /// <summary>
        /// <para>
        /// This method is used to convert the input stream from the request into a Json object of type TModel defined by the invocation.
        /// </para>
        /// <para>
        /// For example:
        /// </para>
        /// <para>
        /// var spec = Bind&lt;ProjectModel&gt;();
        /// </para>
        /// <para>
        /// Where ProjectModel is the type of object expected.
        /// </para>
        /// </summary>
        /// <returns></returns>
        protected TModel Bind<TModel>()
        {
            var reader = new StreamReader(Request.Body);
            var jsonSerializer = JsonSerializer.CreateDefault(JsonSerialization.GetDefaultSerializerSettings());
            return (TModel)jsonSerializer.Deserialize(new JsonTextReader(reader), typeof(TModel));
        }

        /// <summary>
        /// <para>
        /// This method is used to convert the input stream from the request into a Json object of type TModel defined by the invocation.
        /// </para>
        /// <para>
        /// By contrast with the Bind() method, the Bind method used here also performs validation according to the IModelValidator object
        /// imported from the IoC container.
        /// </para>
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <returns></returns>
        protected TModel BindAndValidate<TModel>()
        {
            var result = Bind<TModel>();
            var validator = ValidatorLocator.GetValidatorForType(typeof(TModel));
            if (validator != null)
            {
                ModelValidationResult = validator.Validate(result, Context);
            }
            return result;
        }

        /// <summary>
        /// Allows access to nancy context model validation result dictionary, 
        /// by default returns null when no context is set.
        /// See Bind&lt;T&gt;() for more information. 
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual ModelValidationResult ModelValidationResult
        {
            get { return Context == null ? null : Context.ModelValidationResult; }
            set
            {
                if (Context == null)
                    return;

                Context.ModelValidationResult = value;
            }
        }

        /// <summary>
        /// Performs variable substitution on a path specification, returning the result. For example:
        /// ResolveLink("/server/{ServerKey}") could result in a return value of "/server/sampleserver".
        /// </summary>
        /// <param name="path"></param>
        /// <param name="templateParameters"></param>
        /// <returns></returns>
        protected string ResolveLink(string path, object templateParameters = null)
        {
            if (templateParameters != null)
                path = UrlTemplate.Resolve(path, templateParameters);

            return path;
        }

        /// <summary>
        /// Gets the query string value with the specified <paramref name="queryValue"/>.
        /// </summary>
        /// <param name="queryValue">The name of the query string to retrieve.</param>
        /// <returns>The query string value.</returns>
        protected string QueryString(string queryValue)
        {
            return QueryString(queryValue, default(string));
        }

        /// <summary>
        /// Gets the query string value with the specified <paramref name="queryValue"/>.
        /// </summary>
        /// <param name="queryValue">The name of the query string to retrieve.</param>
        /// <returns>The query string value as a date, or null.</returns>
        protected DateTimeOffset? QueryStringDate(string queryValue)
        {
            var dateAsString = QueryString(queryValue);

            if (string.IsNullOrWhiteSpace(dateAsString))
                return null;

            DateTimeOffset result;
            var ok = DateTimeOffset.TryParse(dateAsString, out result);
            return ok ? result : (DateTimeOffset?) null;
        }

        /// <summary>
        /// Gets the query string value with the specified <paramref name="queryValue"/>.
        /// </summary>
        /// <param name="queryValue">The name of the query string to retrieve.</param>
        /// <param name="defaultIfNotProvided">The default value if the query string is not provided.</param>
        /// <returns>The query string value.</returns>
        protected TValue QueryString<TValue>(string queryValue, TValue defaultIfNotProvided)
        {
            dynamic value = Request.Query[queryValue];

            if (value.HasValue)
            {
                object raw = value.Value;
                return (TValue)AmazingConverter.Convert(raw, typeof(TValue));
            }

            return defaultIfNotProvided;
        }

        /// <summary>
        /// Converts a list of Documents into a ResourceCollection of Resources of the specified type. Ensures that the appropriate values
        /// for the Link collection and Stale status are present.
        /// </summary>
        /// <typeparam name="TResource"></typeparam>
        /// <param name="resources"></param>
        /// <param name="itemsPerPage"></param>
        /// <param name="statistics"></param>
        /// <param name="links"></param>
        /// <returns></returns>
        protected ResourceCollection<TResource> Collection<TResource>(IList resources, int itemsPerPage, RavenQueryStatistics statistics, LinkCollection links) where TResource : new()
        {
            var collection = new ResourceCollection<TResource>(resources.OfType<object>().Select(model => ResourceMapper.ConvertTo<TResource>(model, ResourceMapperMode.Simple)), links)
            {
                IsStale = statistics.IsStale,
                ItemsPerPage = itemsPerPage,
                TotalResults = statistics.TotalResults,
            };
            return collection;
        }


        /// <summary>
        /// Execute this responder, after the magic of IoC has done its thing to es
        /// </summary>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public Response Respond(TDescriptor options, NancyContext context)
        {
            // Assign properties
            Context = context;
            Options = options;

            // Run the authorization rules before doing any work
            var preResponse = ExecuteRules<IAuthorizationRule>((ctx, rule) => rule.AuthorizeAction(ctx));
            if (preResponse != null)
                return preResponse;

            // Execute the responder
            var result = Execute();

            // Perform any after-rules which decorate the response
            var response = ExecuteRules<IAfterRule>((ctx, rule) => rule.After(result, ctx)) ?? result;

            return response;
        }

        /// <summary>
        /// Gets the descriptor which caused this responder to be selected. Properties such as the ResourceType and Rules
        /// are available.
        /// </summary>
        protected TDescriptor Options { get; private set; }

        /// <summary>
        /// Executes a series of rules. Usually used as matching to the signature of a given IRule such as IAuthorization rule or IAfterRule.
        /// Returns a response object if any of the rules decide that no further processing should take place.
        /// </summary>
        /// <typeparam name="TRule"></typeparam>
        /// <param name="ruleCallback"></param>
        /// <returns></returns>
        protected Response ExecuteRules<TRule>(Action<ISpecialRuleContext, TRule> ruleCallback) where TRule : class, IRule
        {
            var ctx = new SpecialRuleContext()
            {
                Principal = OctopusPrincipal,
                Request = Request,
                Parameters = Parameters,
            };

            var holder = (IHaveRules)Options;
            if (holder != null)
            {
                foreach (var rule in holder.Rules.OfType<TRule>())
                {
                    LifetimeScope.InjectProperties(rule);
                    ruleCallback.Invoke(ctx, rule);
                    if (ctx.VetoResponse != null)
                        return ctx.VetoResponse;
                }
            }

            return null;
        }

        /// <summary>
        /// Executes a single rule that can return a single result. Useful for operations such as rules which can return content
        /// </summary>
        /// <typeparam name="TRule"></typeparam>
        /// <typeparam name="TReturn"></typeparam>
        /// <param name="ruleCallback"></param>
        /// <returns></returns>
        protected TReturn ExecuteFirstRule<TRule, TReturn>(Func<TRule, TReturn> ruleCallback) where TRule : class, IRule where TReturn : class
        {
            var holder = (IHaveRules)Options;
            if (holder == null)
                return null;

            foreach (var rule in holder.Rules.OfType<TRule>())
            {
                LifetimeScope.InjectProperties(rule);
                var returnValue = ruleCallback.Invoke(rule);
                if (returnValue != null)
                    return returnValue;
            }

            return null;
        }

        private class SpecialRuleContext : ISpecialRuleContext
        {
            public IOctopusPrincipal Principal { get; set; }
            public Response VetoResponse { get; set; }
            public Request Request { get; set; }
            public dynamic Parameters { get; set; }
        }
    }
}
