/*
 * Runs delete server tasks, each in its own session. The target document, and everything the
 * deletion rules cascade to, is queued as a deferred delete, and special-case rules run along the
 * way. One SaveChanges then commits these deletes together with the task's final state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Octopus.Platform.Model.BuiltInTasks;
using Raven.Abstractions.Commands;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Platform.Documents.Persistence.Deletion
{
    /// <summary>
    /// Runs the queued delete tasks: deletes each task's document, applies the deletion rules to
    /// the documents that refer to it (deleting those the rules delete, in turn), then marks the
    /// task done.
    /// </summary>
    public class DeleteTaskRunner
    {
        readonly IDocumentStore store;

        public DeleteTaskRunner(IDocumentStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Waits up to 30 seconds for the tasks index to catch up, then runs each queued delete
        /// task. Returns how many were found, failed ones included.
        /// </summary>
        public int RunQueued()
        {
            List<ServerTask> tasks;
            using (var session = store.OpenSession())
            {
                tasks = session.Query<ServerTask, TasksIndex>()
                    .Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30)))
                    .Where(t => t.Name == BuiltInTasks.Delete.Name && t.State == TaskState.Queued)
                    .ToList();
            }

            foreach (var task in tasks)
                Run(task.Id);
            return tasks.Count;
        }

        void Run(string taskId)
        {
            using (var session = store.OpenSession())
            {
                var task = session.Load<ServerTask>(taskId);
                task.StartTime = DateTimeOffset.UtcNow;
                try
                {
                    // The document id comes from the task's arguments; a missing argument throws
                    // inside the try and marks the task Failed. The visited set is
                    // case-insensitive, so ids that differ only by case count as one.
                    Delete(session, (string)task.Arguments[BuiltInTasks.Delete.Arguments.DocumentId], new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    task.State = TaskState.Success;
                }
                catch (Exception error)
                {
                    task.State = TaskState.Failed;
                    task.ErrorMessage = error.Message;
                }
                task.CompletedTime = task.LastUpdatedTime = DateTimeOffset.UtcNow;
                // A single SaveChanges writes the deferred deletes together with the updated task.
                session.SaveChanges();
            }
        }

        static void Delete(IDocumentSession session, string documentId, ISet<string> deleted)
        {
            // The visited set stops cycles: if A refers to B and B refers to A, the second visit
            // to A returns at once.
            if (!deleted.Add(documentId)) return;

            var referencing = session.Query<ReferencedDocumentsIndex.Result, ReferencedDocumentsIndex>()
                .Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30)))
                .AsProjection<ReferencedDocumentsIndex.Result>()
                .Where(r => r.References.Any(id => id == documentId))
                .FetchAllUnsynchronized();

            // A document's reference to itself is skipped. Any action other than ImplicitlyDelete
            // or SpecialAction leaves the referencing document alone here.
            foreach (var reference in referencing.Where(r => r.DocumentId != documentId))
            {
                var rule = DeletionRules.GetRule(reference.Relationship);
                if (rule.DeletionAction == DeletionAction.ImplicitlyDelete)
                    Delete(session, reference.DocumentId, deleted);
                else if (rule.DeletionAction == DeletionAction.SpecialAction)
                    rule.ExecuteSpecialCase(new DeletionContext(session, documentId, reference.DocumentId));
            }

            // The document's own delete is deferred after the deletes of everything it cascades
            // to.
            session.Advanced.Defer(new DeleteCommandData { Key = documentId });
        }
    }
}
