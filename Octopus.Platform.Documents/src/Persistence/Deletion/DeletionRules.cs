/*
 * Maps each relationship between document types to what happens to the referencing document when
 * the referenced one is deleted. The deletion is either vetoed with a message, cascaded to the
 * referencing document, or replaced by a custom edit of it. The static constructor registers every
 * rule once through Veto, Delete and Special, which all feed AddRule, and callers look rules up by
 * relationship with GetRule. Custom edits receive a DeletionContext, load the referencing document
 * from its session and strip the referenced id out of it. Where they check for it, they leave
 * frozen snapshot documents untouched. The rule tables are filled during type initialization, so
 * they are complete before any GetRule call returns.
 */
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Deletion
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Octopus.Platform.Documents.Model;
    using Octopus.Platform.Documents.Model.Dashboards;
    using Octopus.Platform.Documents.Model.Projects;
    using Octopus.Platform.Documents.Model.Users;
    using Octopus.Platform.Documents.Model.Variables;
    using Octopus.Platform.Model;

    public static class DeletionRules
    {
        /// <summary>
        /// Every registered rule in registration order; filled only by AddRule.
        /// </summary>
        static List<DeletionRule> AllRules = new List<DeletionRule>();
        /// <summary>
        /// Lookup used by GetRule, with one rule per relationship, since Dictionary.Add throws on a
        /// repeated key.
        /// </summary>
        static Dictionary<RelationshipIdentifier, DeletionRule> RulesById = new Dictionary<RelationshipIdentifier, DeletionRule>();

        /// <summary>
        /// Runs once, before first use of the class. Registering the same relationship twice here
        /// would make Dictionary.Add throw, the type would then fail to initialize, and every later
        /// GetRule call would throw too.
        /// </summary>
        static DeletionRules()
        {
            Delete(RelationshipIdentifier.ApiKeyToUser, "All API keys belonging to a user will be deleted when the user is deleted.");
            Delete(RelationshipIdentifier.ArtifactToEnvironment, "All artifacts associated with an environment will be deleted when the environment is deleted.");
            Delete(RelationshipIdentifier.ArtifactToProject, "All artifacts associated with a project will be deleted when the project is deleted.");
            Delete(RelationshipIdentifier.ArtifactToRelatedDocuments, "All artifacts will be deleted when their associated document is deleted.");
            // Special rules edit the referencing document instead of deleting it; here only the
            // environment id is dropped from the dashboard's included list, and the dashboard
            // itself stays.
            Special(RelationshipIdentifier.DashboardConfigurationToEnvironment, "The environment will be removed from any dashboard configurations",
                context => RemoveFromCollection<DashboardConfiguration>(context, dc => dc.IncludedEnvironmentIds));
            Special(RelationshipIdentifier.DashboardConfigurationToProject, "The project will be removed from any dashboard configurations",
                context => RemoveFromCollection<DashboardConfiguration>(context, dc => dc.IncludedProjectIds));
            Delete(RelationshipIdentifier.DeploymentToEnvironment, "All deployments to a given environment are deleted when the environment is deleted.");
            Delete(RelationshipIdentifier.DeploymentToProject, "All deployments for a project are deleted when the project is deleted.");
            Delete(RelationshipIdentifier.DeploymentToRelease, "All deployments for a release are deleted when the release is deleted.");
            Delete(RelationshipIdentifier.DeploymentToTask, "The deployment task is deleted when the deployment is deleted.");
            Delete(RelationshipIdentifier.DeploymentToVariableSet, "The manifest variable set for a deployment will be deleted when the deployment is deleted.");
            Delete(RelationshipIdentifier.DeploymentProcessToProject, "The deployment process of a project is automatically deleted.");
            // Passed as a method group because the step and action pruning is too involved for a
            // lambda; see RemoveDeploymentActions.
            Special(RelationshipIdentifier.DeploymentProcessToEnvironment, "Deployment process steps and actions that are scoped to an environment will be deleted if the environment is deleted.", RemoveDeploymentActions);
            // Veto formatters receive the referencing documents; this one ignores them and returns
            // a fixed sentence, while others list the document names.
            Veto(RelationshipIdentifier.DeploymentProcessToManualStepResponsibleTeam, "Teams that are responsible for one or more manual deployment steps cannot be deleted. You will need to remove the team from the list of teams responsible for completing any manual step.",
                references => "The team is currently responsible for completing manual steps in one or more deployment processes.");
            Veto(RelationshipIdentifier.CurrentDeploymentProcessToStepTemplate, "Steps templates that are used in a current deployment process can't be deleted. Remove the steps based on this template before deleting the template.",
                references => "The step template is currently used in one or more deployment processes.");
            Delete(RelationshipIdentifier.InterruptionToProject, "When a project is deleted, any interruptions for the project will also be deleted.");
            Delete(RelationshipIdentifier.InterruptionToEnvironment, "When an environment is deleted, any interruptions for the environment will also be deleted.");
            Delete(RelationshipIdentifier.InterruptionToTask, "When a task is deleted, any interruptions for the task will also be deleted.");
            // Example: if projects named Web and Api include the set, the message ends with "the
            // following projects: Web, Api".
            Veto(RelationshipIdentifier.ProjectToLibraryVariableSet, "Library variable sets included in projects cannot be deleted. You will need to remove the variable set from projects that use it before deleting the variable set.",
                references => "The variable set is included in the following projects: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.MachineToEnvironment, "Environments that contain machines cannot be deleted. You will need to move any machines in this environment to a new environment, or delete them, before deleting this environment.",
                references => "The environment currently has one or more machines assigned to it. These must be moved to a different environment or deleted before this environment can be deleted. The environment contains the following machines: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.ProjectToProjectGroup, "Project groups that contain projects cannot be deleted. You will need to assign any projects in this project group to another project group before deleting the project group.",
                references => "The project group cannot be deleted as it currently contains one or more projects.");
            Veto(RelationshipIdentifier.ProjectGroupToEnvironment, "Environments that are being used by a project group cannot be deleted. You will need to edit any project groups that reference this environment, and remove the environment from the list of environments that the project group can deploy to.",
                references => "You will need to edit the following project groups and remove this environment from the list of environments, before you can delete this environment. The environment is currently referenced by the following project groups: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.LifecycleToRetentionPolicy, "Retention policies that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this retention policy.",
                references => "This retention policy cannot be deleted because it is being used by the following lifecycles: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.LifecycleToEnvironment, "Environments that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this environment.",
                references => "This environment cannot be deleted because it is being used by the following lifecycles: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.ProjectToLifecycle, "Lifecycles that are being used by a project cannot be deleted. You will need to edit any projects that use this lifecycle.",
                references => "This lifecycle cannot be deleted because it is being used by the following projects: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Delete(RelationshipIdentifier.ReleaseToProject, "Any releases for a project will be deleted when the project is deleted.");
            Veto(RelationshipIdentifier.TeamToEnvironment, "Environments that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this environment.",
                references => "This environment cannot be deleted because it restricts permissions for the following teams: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Veto(RelationshipIdentifier.TeamToProject, "Projects that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this project.",
                references => "This project cannot be deleted because it restricts permissions for the following teams: " + string.Join(", ", references.Select(r => r.DocumentName)));
            Special(RelationshipIdentifier.TeamToMember, "The user will be removed from any teams they are in.",
                context => RemoveFromCollection<Team>(context, team => team.MemberUserIds));
            Delete(RelationshipIdentifier.VariableSetToOwner, "A variable set will be deleted when its owner is deleted.");
            // Removes the environment from each variable's environment scope, and drops the
            // variable once that removal empties the scope. A variable with no environment scope
            // gets a fresh empty collection, so the indexer is never hit with a missing key.
            Special(RelationshipIdentifier.VariableSetToEnvironment, "Variables will be removed if they are scoped to an environment and the environment is deleted.",
                context => RemoveFromChildCollection<VariableSet, VariableDeclaration>(context, vs => vs.Variables,
                    v => v.Scope.ContainsKey(ScopeField.Environment) ? v.Scope[ScopeField.Environment] : new ReferenceCollection()));
            // Same pattern as the environment rule above, applied to the machine scope.
            Special(RelationshipIdentifier.VariableSetToMachine, "Variables will be removed if they are scoped to a machine and the machine is deleted.",
                context => RemoveFromChildCollection<VariableSet, VariableDeclaration>(context, vs => vs.Variables,
                    v => v.Scope.ContainsKey(ScopeField.Machine) ? v.Scope[ScopeField.Machine] : new ReferenceCollection()));
        }

        /// <summary>
        /// Veto, Delete and Special each fix the DeletionAction and pass null for the part that
        /// action does not use: only vetoes carry a message formatter, and only special rules carry
        /// an action.
        /// </summary>
        static void Veto(RelationshipIdentifier relationshipIdentifier, string explanation, Func<IEnumerable<ReferencingDocument>, string> formatter)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.VetoDeletion, explanation, formatter, null));
        }

        static void Delete(RelationshipIdentifier relationshipIdentifier, string explanation)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.ImplicitlyDelete, explanation, null, null));
        }

        static void Special(RelationshipIdentifier relationshipIdentifier, string explanation, Action<DeletionContext> deleteAction)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.SpecialAction, explanation, null, deleteAction));
        }

        /// <summary>
        /// Adds the rule to both tables; with a duplicate identifier, the second Add throws after
        /// the rule is already in AllRules.
        /// </summary>
        static void AddRule(DeletionRule rule)
        {
            AllRules.Add(rule);
            RulesById.Add(rule.RelationshipIdentifier, rule);
        }

        /// <summary>
        /// Removes the deleted environment from every action scoped to it, then prunes actions left
        /// with no environments and steps left with no actions.
        /// </summary>
        static void RemoveDeploymentActions(DeletionContext context)
        {
            var process = context.Session.Load<DeploymentProcess>(context.ReferencingDocumentId);
            // Frozen processes are left exactly as they were.
            if (process.IsFrozen)
                return;

            for (var stepIndex = 0; stepIndex < process.Steps.Count; stepIndex++)
            {
                var step = process.Steps[stepIndex];
                for (var actionIndex = 0; actionIndex < step.Actions.Count; actionIndex++)
                {
                    var action = step.Actions[actionIndex];
                    // An action with an empty environment list is not scoped to particular
                    // environments, so it is kept, and there is nothing to remove from it.
                    if (action.Environments.Count == 0)
                        continue;

                    // Actions whose list did not contain the deleted environment are skipped and
                    // keep their other scopes.
                    if (!action.Environments.Remove(context.ReferencedDocumentId))
                        continue;

                    // Example: actions A(env-1) and B(env-1, env-2), deleting env-1. A's list
                    // empties, so A is removed and actionIndex steps back to 0. B, now shifted
                    // into slot 0, is still visited; it drops env-1 and keeps env-2.
                    if (action.Environments.Count <= 0)
                    {
                        step.Actions.RemoveAt(actionIndex);
                        actionIndex--;
                    }
                }

                // Checked after the inner loop, so a step is removed whether its actions were all
                // pruned or it already had none. stepIndex steps back for the same reason as
                // actionIndex.
                if (step.Actions.Count == 0)
                {
                    process.Steps.RemoveAt(stepIndex);
                    stepIndex--;
                }
            }
        }

        /// <summary>
        /// Generic form of the variable scope rules: for each child in the selected list, removes
        /// the referenced id from that child's reference collection, and removes the child when
        /// that leaves the collection empty.
        /// </summary>
        static void RemoveFromChildCollection<TOwningDocument, TChild>(DeletionContext context, Func<TOwningDocument, IList<TChild>> collectionSelector, Func<TChild, ReferenceCollection> childCollectionSelector)
        {
            var document = context.Session.Load<TOwningDocument>(context.ReferencingDocumentId);
            // Only documents implementing IHaveSnapshots can be frozen; any other document type is
            // always edited.
            var snapshots = document as IHaveSnapshots;
            if (snapshots != null && snapshots.IsFrozen)
                return;

            var children = collectionSelector(document);
            for (var index = 0; index < children.Count; index++)
            {
                var child = children[index];
                var references = childCollectionSelector(child);
                // All three conditions must hold, so a null collection, an id that was not
                // present, or references still remaining each keep the child. Stepping index back
                // keeps the next child from being skipped after RemoveAt shifts it down.
                if (references != null && references.Remove(context.ReferencedDocumentId) && references.Count <= 0)
                {
                    children.RemoveAt(index);
                    index--;
                }
            }
        }

        /// <summary>
        /// Removes the referenced id from one flat reference collection on the referencing
        /// document, such as a user id from a team's members. The referencing document itself is
        /// kept.
        /// </summary>
        static void RemoveFromCollection<TOwningDocument>(DeletionContext context, Func<TOwningDocument, ReferenceCollection> collectionSelector)
        {
            var document = context.Session.Load<TOwningDocument>(context.ReferencingDocumentId);
            var references = collectionSelector(document);
            references.Remove(context.ReferencedDocumentId);
        }

        /// <summary>
        /// Resolves the rule for a relationship. An unregistered relationship throws a plain
        /// Exception naming the relationship, rather than falling back to any default action.
        /// </summary>
        public static DeletionRule GetRule(RelationshipIdentifier relationshipIdentifier)
        {
            DeletionRule rule;
            if (!RulesById.TryGetValue(relationshipIdentifier, out rule))
                throw new Exception("The deletion rule for the relationship " + relationshipIdentifier + " has not been defined.");

            return rule;
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
