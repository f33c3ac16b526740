/*
 * Document models for background server tasks and for interruptions that refer to a task by
 * TaskId. A ServerTask carries its timing, state, arguments, and the permissions needed to view or
 * edit it. An Interruption records the task, the related documents, and the teams and user
 * responsible for it.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.ServerTasks
{
    /// <summary>
    /// A unit of background work: queued, run by the server, then completed in some state.
    /// </summary>
    public class ServerTask : IDocument, IContributeVariables
    {
        /// <summary>
        /// A new task is Queued, with QueueTime and LastUpdatedTime set to the same current UTC
        /// instant, and with an empty argument dictionary.
        /// </summary>
        public ServerTask()
        {
            QueueTime = DateTimeOffset.UtcNow;
            LastUpdatedTime = QueueTime;
            State = TaskState.Queued;
            Arguments = new Dictionary<string, object>();
        }

        /// <summary>
        /// Runs the default constructor first, then replaces both timestamps with the given
        /// queueTime.
        /// </summary>
        public ServerTask(string name, string description, DateTimeOffset queueTime)
            : this()
        {
            Name = name;
            Description = description;
            QueueTime = queueTime;
            LastUpdatedTime = queueTime;
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public DateTimeOffset? LastUpdatedTime { get; set; }
        public string ConcurrencyTag { get; set; }
        public string ActorId { get; set; }
        public TaskState State { get; set; }
        public string ErrorMessage { get; set; }
        public string EnvironmentId { get; set; }
        public string ProjectId { get; set; }
        /// <summary>
        /// Arguments has a private setter, so callers add entries to the one dictionary made in the
        /// constructor.
        /// </summary>
        public Dictionary<string, object> Arguments { get; private set; }
        public Permission[] ViewPermissions { get; set; }
        public Permission[] EditPermissions { get; set; }

        /// <summary>
        /// Scopes the task to the project and environment of the document it acts on, with the
        /// permissions needed to see it and to change it.
        /// </summary>
        public void SaveExtendedPermissions(string projectId, string environmentId, Permission[] viewPermissions, Permission[] editPermissions)
        {
            // Sets all four fields together and changes nothing else; null arrays are stored as
            // given.
            ProjectId = projectId;
            EnvironmentId = environmentId;
            ViewPermissions = viewPermissions;
            EditPermissions = editPermissions;
        }

        /// <summary>
        /// How long the task ran, or has been running; nothing while it waits in the queue.
        /// </summary>
        public TimeSpan GetDuration()
        {
            // Example: a task started at 10:00 and not yet completed gives five minutes at 10:05;
            // with CompletedTime 10:02 it gives two. Without a StartTime the result is zero, even
            // if CompletedTime is set.
            return StartTime.HasValue ? (CompletedTime ?? DateTimeOffset.UtcNow) - StartTime.Value : TimeSpan.Zero;
        }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Task.Id, Id);
            variables.Add(SpecialVariables.Task.Name, Name);
        }
    }

    public class Interruption : IDocument, IReferenceRelatedDocuments
    {
        /// <summary>
        /// Created is set to the current UTC time, and both id collections start empty.
        /// </summary>
        public Interruption()
        {
            Created = DateTimeOffset.UtcNow;
            RelatedDocumentIds = new ReferenceCollection();
            ResponsibleTeamIds = new ReferenceCollection();
        }

        public string Id { get; protected set; }
        public string Title { get; set; }
        public DateTimeOffset Created { get; set; }
        public InterruptionStatus Status { get; set; }
        public string TaskId { get; set; }
        public ReferenceCollection RelatedDocumentIds { get; private set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public ReferenceCollection ResponsibleTeamIds { get; private set; }
        public string ResponsibleUserId { get; set; }

        /// <summary>
        /// IDocument.Name is implemented explicitly, so the document's name is its Title.
        /// </summary>
        string IDocument.Name { get { return Title; } }
    }
}
