/*
 * Models a project's deployment process as an ordered list of steps, each with ordered actions and
 * a property dictionary, and answers queries over them. These queries cover which actions use a
 * package, where the process splits into steps run before and after package acquisition, target
 * roles, and readable step and action numbers. Snapshot and the Duplicate methods copy steps and
 * actions, keeping their ids, into a frozen copy. Steps and actions add their ids, names and
 * properties to a VariableCollection through ContributeVariables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Packages;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class DeploymentProcess : IHaveSnapshots, IDocument
    {
        public DeploymentProcess()
        {
            Steps = new List<DeploymentStep>();
        }

        public string Id { get; protected set; }

        public string ProjectId { get; set; }

        public List<DeploymentStep> Steps { get; protected set; }

        public bool ModifiedSinceLastSnapshot { get; set; }

        public int LastSnapshotNumber { get; set; }

        public string LastSnapshotId { get; set; }

        public bool IsFrozen { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Fixed display name, since the process has no name property of its own.
        /// </summary>
        string IDocument.Name
        {
            get { return "Deployment process"; }
        }

        // Returns a copy to avoid mutating it
        public object Snapshot()
        {
            // The copy gets no Id or Version, is marked frozen and unmodified, and keeps the
            // snapshot counters; steps are duplicated, so later edits to this process do not reach
            // the copy's step and action objects.
            var newProcess = new DeploymentProcess();
            newProcess.ProjectId = ProjectId;
            newProcess.IsFrozen = true;
            newProcess.LastSnapshotNumber = LastSnapshotNumber;
            newProcess.LastSnapshotId = LastSnapshotId;
            newProcess.ModifiedSinceLastSnapshot = false;

            foreach (var step in Steps.Select(step => step.Duplicate()))
            {
                newProcess.Steps.Add(step);
            }

            return newProcess;
        }

        /// <summary>
        ///     Get all deployment actions that reference a package.
        /// </summary>
        /// <returns></returns>
        public IList<DeploymentAction> GetPackageActions()
        {
            return Steps.SelectMany(s => s.Actions)
                .Where(s => s.Properties.ContainsKey(SpecialVariables.Action.Package.NuGetPackageId))
                .ToList();
        }

        /// <summary>
        ///     Get steps that don't require packages.
        /// </summary>
        /// <returns></returns>
        public IList<DeploymentStep> GetPreAcquisitionSteps()
        {
            // TakeWhile stops at the first step that needs packages, either through its flag or
            // through a package action; later steps that need none still count as
            // post-acquisition, e.g. steps [script, package, script] give one pre-acquisition
            // step.
            return Steps.TakeWhile(s => !s.RequiresPackagesToBeAcquired && !s.Actions.Any(a => IsPackageAction(a)))
                .ToList();
        }

        /// <summary>
        ///     Get steps that do require packages.
        /// </summary>
        /// <returns></returns>
        public IList<DeploymentStep> GetPostAcquisitionSteps()
        {
            // Skips exactly the pre-acquisition prefix, so the two lists together hold every step
            // once and in order.
            return Steps.Skip(GetPreAcquisitionSteps().Count).ToList();
        }

        public bool IsPackageAction(DeploymentAction action)
        {
            return action.Properties.ContainsKey(SpecialVariables.Action.Package.NuGetPackageId);
        }

        [Raven.Imports.Newtonsoft.Json.JsonIgnore]
        public IEnumerable<DeploymentAction> AllActions
        {
            get { return Steps.SelectMany(s => s.Actions); }
        }

        public ReferenceCollection GetTargetRoles(string deploymentActionId, IMasterKeyEncryption encryption)
        {
            // SingleOrDefault throws if more than one step holds an action with this id; when none
            // does, the ArgumentException below is raised.
            var step = Steps.SingleOrDefault(s => s.Actions.Any(a => a.Id == deploymentActionId));
            if (step == null)
            {
                throw new ArgumentException("Could not find an action with id " + deploymentActionId);
            }

            var action = FindAction(deploymentActionId);

            // Merge the step properties over the action properties
            var properties = new PropertiesDictionary(action.Properties);
            foreach (var property in step.Properties)
            {
                properties[property.Key] = property.Value;
            }

            var variableCollection = new VariableCollection();
            PropertyValue propertyValue;
            // Only the target-roles entry is put into the collection, which is then resolved with
            // an empty scope specification and read back as a list of strings.
            if (properties.TryGetValue(SpecialVariables.Action.TargetRoles, out propertyValue))
            {
                variableCollection.Add(SpecialVariables.Action.TargetRoles, propertyValue);
            }

            var variables = variableCollection.Apply(new ScopeSpecification(), encryption);
            return variables.GetStrings(SpecialVariables.Action.TargetRoles);
        }

        public ReferenceCollection GetTargetRoles(IMasterKeyEncryption encryption)
        {
            // Reads step-level properties only; unlike the overload above, target roles set on
            // actions are not considered.
            var roles = Steps
                .Select(x => x.Properties)
                .Where(x => x.ContainsKey(SpecialVariables.Action.TargetRoles))
                .Select(x => x[SpecialVariables.Action.TargetRoles])
                .Select(x => x.GetValue(encryption));

            return new ReferenceCollection(roles);
        }

        public DeploymentAction FindAction(string deploymentActionId)
        {
            if (deploymentActionId == null) throw new ArgumentNullException("deploymentActionId");

            // Single throws when no action has this id, or when more than one does.
            return AllActions.Single(s => s.Id == deploymentActionId);
        }

        public string GetStepNumber(string stepId)
        {
            for (var i = 0; i < Steps.Count; i++)
            {
                var step = Steps[i];

                if (step.Id == stepId)
                {
                    // Numbers are 1-based; the n0 format adds current-culture group separators to
                    // large counts.
                    return $"{i + 1:n0}";
                }
            }

            throw new KeyNotFoundException("No step with ID " + stepId + " could be found.");
        }

        public string GetActionNumber(DeploymentAction action)
        {
            for (var i = 0; i < Steps.Count; i++)
            {
                var step = Steps[i];
                // A step with exactly one action gives the step number, e.g. "3"; otherwise the
                // action's 1-based position is appended, so the second action of the third step
                // gives "3.2".
                if (step.Actions.Count == 1)
                {
                    if (step.Actions[0].Id == action.Id)
                    {
                        return $"{i + 1:n0}";
                    }
                }
                else
                {
                    for (var j = 0; j < step.Actions.Count; j++)
                    {
                        if (step.Actions[j].Id == action.Id)
                        {
                            return $"{i + 1:n0}.{j + 1:n0}";
                        }
                    }
                }
            }

            throw new KeyNotFoundException("No action with ID " + action.Id + " could be found.");
        }

        public int GetActionIndex(DeploymentAction action)
        {
            // Zero-based position across all actions of all steps, flattened in order; First
            // throws if the action is absent.
            return AllActions.Select((s, i) => new {Id = s.Id, Number = i}).First(si => si.Id == action.Id).Number;
        }

        public static string GetIdForOwner(string ownerId)
        {
            // The id is derived from the owner, e.g. owner "projects-1" gives
            // "deploymentprocess-projects-1".
            return "deploymentprocess-" + ownerId;
        }

        public static string GetIdForOwner(IDocument owner)
        {
            return GetIdForOwner(owner.Id);
        }

        public DeploymentAction FindActionByName(string actionName)
        {
            // Exact, case-sensitive name match; returns null when nothing matches and throws when
            // several actions share the name.
            return AllActions.SingleOrDefault(a => a.Name == actionName);
        }
    }

    public class DeploymentAction : IContributeVariables
    {
        readonly ReferenceCollection environments = new ReferenceCollection();
        readonly PropertiesDictionary properties = new PropertiesDictionary();

        public DeploymentAction()
        {
            // Each new action gets a fresh GUID id; Duplicate overwrites it so that copies keep
            // the original id.
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string ActionType { get; set; }

        /// <summary>
        /// These collections are created once and have no setter; the Reuse setting makes the JSON
        /// deserializer fill the existing instances instead of replacing them.
        /// </summary>
        [Raven.Imports.Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Raven.Imports.Newtonsoft.Json.ObjectCreationHandling.Reuse)]
        public ReferenceCollection Environments
        {
            get { return environments; }
        }

        [Raven.Imports.Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Raven.Imports.Newtonsoft.Json.ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties
        {
            get { return properties; }
        }

        public bool AppliesToEnvironment(string environmentId)
        {
            // An empty environment list means the action applies to every environment.
            return environments.Count == 0 || environments.Contains(environmentId);
        }

        public override string ToString()
        {
            return Name;
        }

        public DeploymentAction Duplicate()
        {
            var copy = new DeploymentAction();
            copy.Id = Id;
            copy.Name = Name;
            copy.ActionType = ActionType;

            copy.Properties.AddRange(properties);
            copy.Environments.AddRange(environments);
            return copy;
        }

        public void ContributeVariables(VariableCollection variables)
        {
            // First, contribute any special variables
            variables.Add(SpecialVariables.Action.Id, Id);
            variables.Add(SpecialVariables.Action.Name, Name);

            // Then the properties
            foreach (var property in properties)
            {
                variables.Add(property.Key, property.Value);
            }
        }
    }

    public class DeploymentStep : IContributeVariables
    {
        readonly List<DeploymentAction> actions = new List<DeploymentAction>();
        readonly PropertiesDictionary properties = new PropertiesDictionary();

        public DeploymentStep()
        {
            // Each new step gets a fresh GUID id, which Duplicate replaces with the original's id.
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public DeploymentStepCondition Condition { get; set; }

        public DeploymentStepStartTrigger StartTrigger { get; set; }

        public bool RequiresPackagesToBeAcquired { get; set; }

        /// <summary>
        /// Same Reuse handling as on DeploymentAction: deserialization fills the readonly list in
        /// place.
        /// </summary>
        [Raven.Imports.Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Raven.Imports.Newtonsoft.Json.ObjectCreationHandling.Reuse)]
        public List<DeploymentAction> Actions
        {
            get { return actions; }
        }

        [Raven.Imports.Newtonsoft.Json.JsonProperty(ObjectCreationHandling = Raven.Imports.Newtonsoft.Json.ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties
        {
            get { return properties; }
        }

        public DeploymentStep Duplicate()
        {
            var copy = new DeploymentStep();
            copy.Id = Id;
            copy.Name = Name;
            copy.Condition = Condition;
            copy.StartTrigger = StartTrigger;

            copy.Properties.AddRange(properties);

            copy.RequiresPackagesToBeAcquired = RequiresPackagesToBeAcquired;

            foreach (var action in Actions)
            {
                // Actions are duplicated one by one, so the copy holds new action objects that
                // keep the same ids.
                copy.Actions.Add(action.Duplicate());
            }

            return copy;
        }

        public void ContributeVariables(VariableCollection variables)
        {
            // First, contribute any special variables
            variables.Add(SpecialVariables.Step.Id, Id);
            variables.Add(SpecialVariables.Step.Name, Name);

            // Then the properties
            foreach (var property in properties)
            {
                variables.Add(property.Key, property.Value);
            }
        }
    }
}
