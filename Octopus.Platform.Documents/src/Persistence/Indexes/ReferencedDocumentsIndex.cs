/*
 * Builds one RavenDB multi-map index that records, for many document types, which other document
 * ids each document points to, so a query on one id finds the documents that refer to it. Each
 * AddMap covers one kind of link and emits one Result per source document, with the referred ids
 * in References, the source id, a display name and a RelationshipIdentifier naming the link. A
 * type with several maps yields several entries per document. References is indexed as exact terms
 * and all fields are stored, so matches can be read back from the index and turned into
 * ReferencingDocument values.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Dashboards;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Documents.Persistence.Deletion;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReferencedDocumentsIndex : AbstractMultiMapIndexCreationTask<ReferencedDocumentsIndex.Result>
    {
        /// <summary>
        /// The shape every map must produce; a multi-map index needs the same fields from each
        /// source type.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Ids this entry points to; single-id links wrap the id in a one-item array so every
            /// map fills the same list type.
            /// </summary>
            public IList<string> References { get; set; }

            public string DocumentId { get; set; }
            /// <summary>
            /// Display text for the referring document; the DashboardConfiguration,
            /// DeploymentProcess and VariableSet maps use the document id here instead.
            /// </summary>
            public string DocumentName { get; set; }
            public RelationshipIdentifier Relationship { get; set; }

            /// <summary>
            /// Copies the three stored fields into a ReferencingDocument; References is left out.
            /// </summary>
            public ReferencingDocument AsReferencingDocument()
            {
                return new ReferencingDocument
                {
                    DocumentId = DocumentId,
                    DocumentName = DocumentName,
                    Relationship = Relationship
                };
            }
        }
    
        /// <summary>
        /// One entry for each document and each relationship that DeletionRules names, with the ids it refers to.
        /// </summary>
        public ReferencedDocumentsIndex()
        {
            // A key links only to its owning user; Purpose serves as its name.
            AddMap<ApiKey>(keys => from d in keys select new Result { References = new[] { d.UserId }, DocumentId = d.Id, DocumentName = d.Purpose, Relationship = RelationshipIdentifier.ApiKeyToUser });
            AddMap<Artifact>(artifacts => from d in artifacts select new Result { References = new[] { d.EnvironmentId }, DocumentId = d.Id, DocumentName = d.Filename, Relationship = RelationshipIdentifier.ArtifactToEnvironment });
            AddMap<Artifact>(artifacts => from d in artifacts select new Result { References = new[] { d.ProjectId }, DocumentId = d.Id, DocumentName = d.Filename, Relationship = RelationshipIdentifier.ArtifactToProject });
            // One entry lists every related id of an artifact; an artifact with an empty list
            // gives an entry that matches no id.
            AddMap<Artifact>(artifacts => from d in artifacts select new Result { References = d.RelatedDocumentIds.ToArray(), DocumentId = d.Id, DocumentName = d.Filename, Relationship = RelationshipIdentifier.ArtifactToRelatedDocuments });
            AddMap<DashboardConfiguration>(configurations => from d in configurations select new Result { References = d.IncludedEnvironmentIds.ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.DashboardConfigurationToEnvironment });
            AddMap<DashboardConfiguration>(configurations => from d in configurations select new Result { References = d.IncludedProjectIds.ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.DashboardConfigurationToProject });
            // Each deployment yields five entries, one per link on this and the next four lines,
            // all sharing its id and name.
            AddMap<Model.Projects.Deployment>(deployments => from d in deployments select new Result { References = new[] { d.EnvironmentId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.DeploymentToEnvironment });
            AddMap<Model.Projects.Deployment>(deployments => from d in deployments select new Result { References = new[] { d.ProjectId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.DeploymentToProject });
            AddMap<Model.Projects.Deployment>(deployments => from d in deployments select new Result { References = new[] { d.ManifestVariableSetId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.DeploymentToVariableSet });
            AddMap<Model.Projects.Deployment>(deployments => from d in deployments select new Result { References = new[] { d.ReleaseId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.DeploymentToRelease });
            AddMap<Model.Projects.Deployment>(deployments => from d in deployments select new Result { References = new[] { d.TaskId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.DeploymentToTask });
            AddMap<DeploymentProcess>(processes => from d in processes select new Result { References = new[] { d.ProjectId }, DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.DeploymentProcessToProject });
            // Flattens steps to actions to environment ids, so one entry holds the environments of
            // every action in the process; the same id can appear more than once.
            AddMap<DeploymentProcess>(processes => from d in processes select new Result { References = d.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Environments).ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.DeploymentProcessToEnvironment });
            // Skips actions without the responsible-teams property, then splits its cleartext on
            // commas: a value holding two team ids separated by a comma gives two references.
            AddMap<DeploymentProcess>(processes => from d in processes select new Result { References = d.Steps.SelectMany(s => s.Actions).Where(a => a.Properties["Octopus.Action.Manual.ResponsibleTeamIds"] != null).SelectMany(a => a.Properties["Octopus.Action.Manual.ResponsibleTeamIds"].CleartextValue.Split(',')).ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.DeploymentProcessToManualStepResponsibleTeam });
            // Only processes that are not frozen contribute step template links, so a frozen
            // process never counts as using a template; each action with a template id gives one
            // reference.
            AddMap<DeploymentProcess>(processes => from d in processes where !d.IsFrozen select new Result { References = d.Steps.SelectMany(s => s.Actions).Where(a => a.Properties["Octopus.Action.Template.Id"] != null).Select(a => a.Properties["Octopus.Action.Template.Id"].CleartextValue).ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.CurrentDeploymentProcessToStepTemplate });
            // Each interruption yields three entries, for its project, environment and task, all
            // named by its title.
            AddMap<Interruption>(interruptions => from d in interruptions select new Result { References = new[] { d.ProjectId }, DocumentId = d.Id, DocumentName = d.Title, Relationship = RelationshipIdentifier.InterruptionToProject });
            AddMap<Interruption>(interruptions => from d in interruptions select new Result { References = new[] { d.EnvironmentId }, DocumentId = d.Id, DocumentName = d.Title, Relationship = RelationshipIdentifier.InterruptionToEnvironment });
            AddMap<Interruption>(interruptions => from d in interruptions select new Result { References = new[] { d.TaskId }, DocumentId = d.Id, DocumentName = d.Title, Relationship = RelationshipIdentifier.InterruptionToTask });
            // A machine gives a single entry listing all its environment ids.
            AddMap<Machine>(machines => from d in machines select new Result { References = d.EnvironmentIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.MachineToEnvironment });
            // Each project yields three entries: its included library variable sets, its group and
            // its lifecycle.
            AddMap<Project>(projects => from d in projects select new Result { References = d.IncludedLibraryVariableSetIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.ProjectToLibraryVariableSet });
            AddMap<Project>(projects => from d in projects select new Result { References = new[] { d.ProjectGroupId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.ProjectToProjectGroup });
            AddMap<Project>(projects => from d in projects select new Result { References = new[] { d.LifecycleId }, DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.ProjectToLifecycle });
            AddMap<ProjectGroup>(groups => from d in groups select new Result { References = d.EnvironmentIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.ProjectGroupToEnvironment });
            // Joins the automatic and optional deployment targets of every phase into one list, so
            // an environment used by any phase counts as referenced.
            AddMap<Lifecycle>(lifecycles => from d in lifecycles select new Result { References = d.Phases.SelectMany(p => p.AutomaticDeploymentTargets.Concat(p.OptionalDeploymentTargets)).ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.LifecycleToEnvironment });
            // A release is named by its Version.
            AddMap<Release>(releases => from d in releases select new Result { References = new[] { d.ProjectId }, DocumentId = d.Id, DocumentName = d.Version, Relationship = RelationshipIdentifier.ReleaseToProject });
            // Each team yields three entries: its environments, its projects and its member users.
            AddMap<Team>(teams => from d in teams select new Result { References = d.EnvironmentIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.TeamToEnvironment });
            AddMap<Team>(teams => from d in teams select new Result { References = d.ProjectIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.TeamToProject });
            AddMap<Team>(teams => from d in teams select new Result { References = d.MemberUserIds.ToArray(), DocumentId = d.Id, DocumentName = d.Name, Relationship = RelationshipIdentifier.TeamToMember });
            AddMap<VariableSet>(sets => from d in sets select new Result { References = new[] { d.OwnerId }, DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.VariableSetToOwner });
            // Inside the index a scope that a variable lacks reads as an empty value, which refers to nothing.
            AddMap<VariableSet>(sets => from d in sets select new Result { References = d.Variables.SelectMany(v => v.Scope[ScopeField.Environment]).ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.VariableSetToEnvironment });
            // Same flattening as the environment scope above, applied to machine scopes.
            AddMap<VariableSet>(sets => from d in sets select new Result { References = d.Variables.SelectMany(v => v.Scope[ScopeField.Machine]).ToArray(), DocumentId = d.Id, DocumentName = d.Id, Relationship = RelationshipIdentifier.VariableSetToMachine });
            // NotAnalyzed indexes each reference as an exact term, so a query for a full id
            // matches only that id and is not split into tokens.
            Index(r => r.References, FieldIndexing.NotAnalyzed);
            // Storing every field lets a query read DocumentId, DocumentName and Relationship from
            // the index without loading the source documents.
            StoreAllFields(FieldStorage.Yes);
        }
    }
}
