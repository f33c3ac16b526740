/*
 * Updates an existing document from the request body. It binds and validates a TResource, loads
 * the model by ID, and refuses read-only models. It then applies the resource onto the model
 * between IPersistenceRule hooks that run in this order: BeforeMap, AfterMapBeforeStore,
 * AfterStore, AfterCommit. Any hook response ends the request. A Modified audit event is stored
 * only when the session sees a change. Everything is committed with one SaveChanges, and the
 * updated resource is returned.
 */
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Util;
using Pipefish;
using Raven.Client;

namespace Octopus.Platform.Web.Api
{
    public class ModifyResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IHaveRules<IPersistenceRule>, IHaveRules<ICustomAuditRule> where TModel : class, new() where TResource : IResource, new()
    {
        public ModifyResponseDescriptor() : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public class Responder : Responder<ModifyResponseDescriptor<TModel, TResource>>
        {
            readonly IDocumentSession session;
            readonly IEventStore eventStore;

            public Responder(IDocumentSession session, IEventStore eventStore)
            {
                this.session = session;
                this.eventStore = eventStore;
            }

            protected override Response Execute()
            {
                string id = Parameters.Id;
                if (string.IsNullOrWhiteSpace(id))
                    return ErrorResponse.BadRequest("No ID was provided.");

                // Validation happens before loading, so an invalid body never reads the database.
                var resource = BindAndValidate<TResource>();
                if (!ModelValidationResult.IsValid)
                    return ErrorResponse.BadRequest(ModelValidationResult);

                var model = session.LoadRequired<TModel>(id);

                var readOnly = model as ICouldBeReadOnly;
                if (readOnly != null && readOnly.IsReadOnly)
                    return ErrorResponse.BadRequest("This resource is read-only and cannot be modified");

                var response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.BeforeMap(model, resource, ctx));
                if (response != null) return response;

                // The values are written onto the session-tracked model, so SaveChanges persists
                // them.
                ResourceMapper.ApplyToExisting(resource, model);

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterMapBeforeStore(model, resource, ctx));
                // Returning here skips SaveChanges, so the mapped changes are not committed.
                if (response != null) return response;

                // HasChanged compares against the loaded state. If the body repeats the stored
                // values, no audit event is recorded, though SaveChanges still runs.
                bool hasChanged = session.Advanced.HasChanged(model);

                if (hasChanged)
                {
                    // Only IDocument models are audited, because the default message needs Name
                    // and Id.
                    var doc = model as IDocument;
                    if (doc != null)
                        eventStore.Store(session, (Event)(ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(model, EventCategory.Modified))
                            ?? Event.Build(EventCategory.Modified).Append(model.GetType().DisplayName()).Append(" ").AppendReference(doc.Name, doc.Id).Append(" was modified")), model, OctopusPrincipal);
                }

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterStore(model, resource, ctx));
                if (response != null) return response;

                session.SaveChanges();

                // The changes are already committed here, so a response from AfterCommit does not
                // undo them.
                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterCommit(model, resource, ctx));
                if (response != null) return response;

                // The model is converted again, so the reply shows the state after mapping and
                // rules.
                var result = ResourceMapper.ConvertTo<TResource>(model, ResourceMapperMode.Detailed);
                return Response.AsOctopusJson(result).WithStatusCode(HttpStatusCode.OK);
            }
        }
    }
}
