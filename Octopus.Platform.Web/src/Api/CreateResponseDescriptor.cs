/*
 * Handles a request to create a model: it binds and validates the posted resource, maps it onto a
 * new TModel, stores it, records a Created audit event for documents, commits, and replies 201
 * Created with the detailed resource and a Location header. Persistence rules run at four points:
 * before mapping, after mapping, after storing and after commit. A non-null response from any of
 * them ends the request there and is returned instead.
 */
using System;
using System.ComponentModel;
using Nancy;
using Nancy.Extensions;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Util;
using Raven.Client;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// A response descriptor which describes how to handle creating a new model
    /// </summary>
    /// <typeparam name="TModel"></typeparam>
    /// <typeparam name="TResource"></typeparam>
    public class CreateResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IHaveRules<IPersistenceRule>, IHaveRules<ICustomAuditRule>
        where TModel : class, new()
        where TResource : IResource, new()
    {
        /// <summary>
        /// Instantiate a new descriptor, does not allocate / instantiate any tules by default
        /// </summary>
        public CreateResponseDescriptor()
            : base(typeof (TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        /// <summary>
        /// Executes the request, see Responder
        /// </summary>
        /// <seealso cref="Responder"/>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public class Responder : Responder<CreateResponseDescriptor<TModel, TResource>>
        {
            private readonly IDocumentSession session;
            private readonly IEventStore eventStore;

            /// <summary>
            /// Instantiate a new responder via IoC
            /// </summary>
            /// <param name="session"></param>
            /// <param name="eventStore"></param>
            public Responder(IDocumentSession session, IEventStore eventStore)
            {
                this.session = session;
                this.eventStore = eventStore;
            }

            protected override Nancy.Response Execute()
            {
                var resource = BindAndValidate<TResource>();

                if (!ModelValidationResult.IsValid)
                    return ErrorResponse.BadRequest(ModelValidationResult);

                // No model exists yet, so BeforeMap gets null in place of one.
                var preResponse = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.BeforeMap(null, resource, ctx));
                if (preResponse != null)
                    return preResponse;

                // ApplyToNew fills a freshly constructed model, which is why TModel needs a
                // parameterless constructor.
                var model = new TModel();
                ResourceMapper.ApplyToNew(resource, model);

                // The model is mapped but not yet in the session, so rules here can still reject
                // the request before anything is stored.
                preResponse = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterMapBeforeStore(model, resource, ctx));
                if (preResponse != null)
                    return preResponse;

                if (model is IHaveCustomId)
                {
                    var initialIdentity = ((IHaveCustomId) model).GetInitialCustomId();
                    // The callback tells the slug generator whether a document with a candidate id
                    // can already be loaded from the session. The final id is lower-cased and
                    // trimmed.
                    var customIdentity = SlugGenerator.GenerateSlug(initialIdentity, i => session.Load<dynamic>(i) != null).ToLowerInvariant().Trim();

                    session.Store(model, customIdentity);
                }
                else
                    session.Store(model);

                var document = model as IDocument;
                if (document != null)
                {
                    // The first custom audit rule's event is used if it returns one. Otherwise the
                    // default message names the model's type display name and a reference to the
                    // document.
                    eventStore.Store(session, (Event)(ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(model, EventCategory.Created)) ??
                        Event.Build(EventCategory.Created).Append(((object)model).GetType().DisplayName()).Append(" ").AppendReference(document.Name, document.Id).Append(" was created")), model, OctopusPrincipal);
                }

                var afterResponse = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterStore(model, resource, ctx));
                if (afterResponse != null)
                    return afterResponse;

                // Rules that ran earlier can still reject the request, because nothing is saved
                // until this call. AfterCommit rules run only after the save.
                session.SaveChanges();

                afterResponse = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterCommit(model, resource, ctx));
                if (afterResponse != null)
                    return afterResponse;

                var output = ResourceMapper.ConvertTo<TResource>(model, ResourceMapperMode.Detailed);

                // The Location header is the full path of the mapped resource's "Self" link, so
                // the resource mapper must produce that link.
                return
                    Response.AsOctopusJson(output)
                            .WithStatusCode(HttpStatusCode.Created)
                            .WithHeader("Location", Context.ToFullPath(output.Links["Self"]));
            }
        }
    }
}
