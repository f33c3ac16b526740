/*
 * Holds a deployment, its process and a changeable variable set, and resolves that set into a
 * VariableDictionary for an optional action and machine. The scope is built from project,
 * environment, action, machine and its roles. For an action on a machine, the applicable roles are
 * the action's target roles that the machine also has. Resolved sensitive values are registered
 * with the permanent masking context. The Update methods append to or overwrite declarations in
 * the shared set, so their values appear in later GetVariableDefinitions calls.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Security.Masking;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using Raven.Abstractions.Extensions;

namespace Octopus.Platform.Deployment.Server.Manifest
{
    public class DeploymentManifest : IDeploymentManifest
    {
        private readonly Documents.Model.Projects.Deployment deployment;
        private readonly DeploymentProcess process;
        private readonly VariableSet manifestVariableSet;
        private readonly IMasterKeyEncryption encryption;

        public DeploymentManifest(Documents.Model.Projects.Deployment deployment, DeploymentProcess process, VariableSet manifestVariableSet, IMasterKeyEncryption encryption)
        {
            this.deployment = deployment;
            this.process = process;
            this.manifestVariableSet = manifestVariableSet;
            this.encryption = encryption;
        }

        public DeploymentProcess Process
        {
            get { return process; }
        }

        public Documents.Model.Projects.Deployment Deployment
        {
            get { return deployment; }
        }

        public VariableSet ManifestVariableSet
        {
            get { return manifestVariableSet; }
        }

        public VariableDictionary GetVariableDefinitions(DeploymentAction action = null, Machine machine = null)
        {
            var scope = new Dictionary<ScopeField, ScopeValue>();
            // Step and OptionalAction are always set to true, so declarations scoped only by these
            // markers, such as those the Update methods add, match on every call.
            scope[ScopeField.Step] = new ScopeValue(bool.TrueString);
            scope[ScopeField.Project] = new ScopeValue(deployment.ProjectId);
            scope[ScopeField.Environment] = new ScopeValue(deployment.EnvironmentId);
            scope[ScopeField.OptionalAction] = new ScopeValue(bool.TrueString);

            if (action != null)
                scope[ScopeField.Action] = new ScopeValue(action.Id);

            if (machine != null)
            {
                scope[ScopeField.Machine] = new ScopeValue(machine.Id);
                scope[ScopeField.MachineRole] = new ScopeValue(machine.Roles);

                if (action != null)
                {
                    // The target-roles lookup matches against a scope holding only the action id,
                    // and the first matching declaration wins.
                    var actionScope = new ScopeSpecification { { ScopeField.Action, new ScopeValue(action.Id) } };

                    var targetRoles = ManifestVariableSet.Variables.FirstOrDefault(v => v.Scope.IsApplicableTo(actionScope) && v.Name == SpecialVariables.Action.TargetRoles);
                    if (targetRoles != null)
                    {
                        // Example: target roles "web,db" and machine roles ["Web","app"] give
                        // ["web"], ignoring case; parts are not trimmed, so "web, db" would keep "
                        // db" with its leading space.
                        var applicableRoles = targetRoles.CleartextValue.Split(',').Intersect(machine.Roles, StringComparer.OrdinalIgnoreCase);
                        scope[ScopeField.ApplicableMachineRole] = new ScopeValue(applicableRoles);
                    }
                }
            }

            var variableDictionary = manifestVariableSet.Variables.Apply(scope, encryption);

            // Only values that survive scoping are registered for masking, and this happens on
            // every call.
            foreach (var sensitiveVariable in variableDictionary.Where(v => v.IsSensitive))
                MaskingContext.Permanent.MaskInstancesOf(sensitiveVariable.Value);

            return variableDictionary;
        }

        public void UpdateWithOutputVariables(DeploymentAction action, VariableDictionary variables, Machine machine = null)
        {
            foreach (var variable in variables)
            {
                var normalizedName = SpecialVariables.IndexActionVariableByKey(SpecialVariables.Action.Output.Prefix, action.Name);
                // For example, output variable Foo from action Deploy is stored under the prefix
                // indexed by "Deploy", followed by ".Foo".
                var jailedName = normalizedName + "." + variable.Name;

                var scope = new ScopeSpecification { { ScopeField.Step, new ScopeValue(bool.TrueString) } };
                // With a machine, the plain name is scoped to that machine, while the name with
                // the machine name in brackets below is scoped only by Step, so other machines can
                // read it.
                if (machine != null)
                    scope.Add(ScopeField.Machine, new ScopeValue(machine.Id));

                //add the current variable name to the variables in scope
                ManifestVariableSet.Variables.Add(new VariableDeclaration(jailedName, variable.Value, scope));

                if (machine != null)
                {
                    var machinedName = normalizedName + "[" + machine.Name + "]." + variable.Name;
                    ManifestVariableSet.Variables.Add(new VariableDeclaration(machinedName, variable.Value, new ScopeSpecification { { ScopeField.Step, new ScopeValue(bool.TrueString) } }));
                }
            }
        }

        public void UpdateWithGlobalVariables(VariableCollection variables)
        {
            if (variables == null)
                throw new ArgumentNullException("variables");

            // Declarations are appended, not merged, so entries with the same name stay alongside
            // the existing ones.
            ManifestVariableSet.Variables.AddRange(variables);
        }

        /// <summary>
        /// This method always adds a value to the manifest, overriding the current value if one exists.
        /// </summary>
        /// <param name="name">The name of the variable</param>
        /// <param name="value">The variables value</param>
        public void UpdateWithStatusVariable(string name, string value)
        {
            // Only a declaration with an OptionalAction scope counts as the existing status
            // variable; a same-named one without it is left alone and a new declaration is added.
            var variable = ManifestVariableSet.Variables.FirstOrDefault(v => v.Name == name && v.Scope.ContainsKey(ScopeField.OptionalAction));
            if (variable != null)
            {
                variable.CleartextValue = value;
            }
            else
            {
                ManifestVariableSet.Variables.Add(new VariableDeclaration(name, value, new ScopeSpecification { {ScopeField.OptionalAction, new ScopeValue(bool.TrueString)} }));
            }
        }
    }
}
