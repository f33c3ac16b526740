/*
 * Handles a delete request by loading the model named by the route id. It refuses models that are
 * read-only or still referenced under a veto deletion rule, then marks the model for deletion and
 * queues a Delete server task instead of removing it inline. Persistence rules run at four points:
 * before mapping, before storing, after storing and after commit. A response from any of them ends
 * the request early. On success the reply is 202 Accepted, carrying the task resource and a
 * Location header for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Extensions;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Model.BuiltInTasks;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Security;
using Raven.Client;
using Raven.Client.Linq;
using ReferencedDocumentsIndex = Octopus.Platform.Documents.Persistence.Indexes.ReferencedDocumentsIndex;

namespace Octopus.Platform.Web.Api
{
    public class DeleteOnBackgroundResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IDeleteOnBackground where TModel : class, new() where TResource : IResource, new()
    {
        public DeleteOnBackgroundResponseDescriptor()
            : base(typeof(TModel), typeof(Responder))
        {
            ResourceTypes.Add(typeof(TResource));
        }

        public class Responder : Responder<DeleteOnBackgroundResponseDescriptor<TModel, TResource>>
        {
            readonly IDocumentSession session;
            readonly IEventStore eventStore;

            public Responder(IDocumentSession session, IEventStore eventStore)
            {
                this.session = session;
                this.eventStore = eventStore;
            }

            /// <summary>
            /// Every check that can refuse the request runs before MarkForDeletion, and nothing in
            /// this method commits before SaveChanges. So an early return before that call leaves
            /// the deletion mark, the audit event and the task unsaved by this method.
            /// </summary>
            protected override Response Execute()
            {
                var id = (string)Parameters.id;
                if (string.IsNullOrWhiteSpace(id)) return ErrorResponse.BadRequest("No ID was provided.");

                var model = session.LoadRequired<TModel>(id);

                var readOnlyModel = model as ICouldBeReadOnly;
                if (readOnlyModel != null && readOnlyModel.IsReadOnly)
                    return ErrorResponse.BadRequest("This resource is read-only and cannot be deleted");

                var vetoes = CheckForVetoRules(model);
                // One error message is produced per distinct vetoing rule, formatted over that
                // rule's referencing documents. The request is refused if at least one rule
                // vetoes.
                if (vetoes.Count > 0) return ErrorResponse.BadRequest(vetoes.Select(r => r.Key.Formatter(r.Value)).ToArray());

                var response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.BeforeMap(model, null, ctx));
                if (response != null) return response;

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterMapBeforeStore(model, null, ctx));
                if (response != null) return response;

                // The mark is committed together with the audit event and the task by the single
                // SaveChanges below.
                session.MarkForDeletion(model);

                var document = model as IDocument;
                // By default the description uses the session's document id; it is replaced below
                // with the name and id when the model is an IDocument.
                var eventDescription = "Delete: " + session.Advanced.GetDocumentId(model);

                if (document != null)
                {
                    // The first ICustomAuditRule that supplies a builder formats the audit event.
                    // When that yields null, a default event is built reading "<display name>
                    // <name> was deleted", with a reference to the document.
                    eventStore.Store(session,
                        ExecuteFirstRule<ICustomAuditRule, EventBuilder>(rule => rule.FormatAuditEvent(model, EventCategory.Deleted)) ??
                            Event.Build(EventCategory.Deleted).Append(model.GetType().DisplayName()).Append(" ").AppendReference(document.Name, document.Id).Append(" was deleted"), model, OctopusPrincipal);
                    eventDescription = "Delete: " + document.Name + " (" + document.Id + ")";
                }

                var task = new ServerTask(BuiltInTasks.Delete.Name, eventDescription, DateTimeOffset.UtcNow);
                // The task carries the session's document id for the model, not the raw route id.
                task.Arguments.Add(BuiltInTasks.Delete.Arguments.DocumentId, session.Advanced.GetDocumentId(model));

                // Each rule run here adds project and environment scoped permissions to the task;
                // the same permission set is passed for both permission arguments.
                ExecuteRules<IProvidePermissionsRule>((ctx, rule) =>
                {
                    var permissions = rule.GetRulePermissions(model);
                    task.SaveExtendedPermissions(permissions.ProjectId, permissions.EnvironmentId, permissions.Permissions, permissions.Permissions);
                });

                session.Store(task);

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterStore(model, null, ctx));
                if (response != null) return response;

                // AfterCommit rules run only once this save returns; if it throws, they do not
                // run.
                session.SaveChanges();

                response = ExecuteRules<IPersistenceRule>((ctx, rule) => rule.AfterCommit(model, null, ctx));
                if (response != null) return response;

                // The reply is the detailed task resource with status Accepted, and Location is
                // the task's Self link expanded to a full URL.
                var resource = ResourceMapper.ConvertTo<TaskResource>(task, ResourceMapperMode.Detailed);

                return Response.AsOctopusJson(resource)
                    .WithStatusCode(HttpStatusCode.Accepted)
                    .WithHeader("Location", Context.ToFullPath(resource.Links["Self"]));
            }

            // ReSharper disable once ReturnTypeCanBeEnumerable.Local
            Dictionary<DeletionRule, List<ReferencingDocument>> CheckForVetoRules(TModel model)
            {
                var properId = session.Advanced.GetDocumentId(model); // each TModelType may maintain a different case

                // Finds index entries whose References contain the id, maps each entry's
                // relationship to its deletion rule, and keeps only VetoDeletion rules. It then
                // groups the referencing documents by rule with duplicates removed. An empty
                // dictionary means nothing blocks the deletion.
                return session
                    .Query<ReferencedDocumentsIndex.Result, ReferencedDocumentsIndex>()
                    .AsProjection<ReferencedDocumentsIndex.Result>()
                    .Where(r => r.References.Any(p => p == properId)) // use .Contains() instead if your ID is guaranteed to match case
                    .FetchAllUnsynchronized()
                    .Select(r => new { Rule = DeletionRules.GetRule(r.Relationship), Reference = r.AsReferencingDocument() })
                    .Where(r => r.Rule.DeletionAction == DeletionAction.VetoDeletion)
                    .GroupBy(r => r.Rule, r => r.Reference)
                    .ToDictionary(r => r.Key, r => r.Distinct().ToList());
            }
        }
    }
}
