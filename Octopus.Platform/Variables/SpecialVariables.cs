/*
 * Names of the variables given to deployments, grouped in nested classes by what they describe,
 * plus helpers that recognise and rewrite names under the Octopus.Action prefix. The rewriting
 * helpers keep the part after the prefix and replace the prefix with an indexed form. That way one
 * generic action variable can be named per action or per step.
 */
using System;

namespace Octopus.Platform.Variables
{
    /// <summary>
    /// The names of the variables the server gives every deployment.
    /// </summary>
    public static class SpecialVariables
    {
        /// <summary>
        /// Shared by IsActionVariable and both indexing helpers, which rely on the name starting
        /// with exactly this prefix.
        /// </summary>
        const string ActionPrefix = "Octopus.Action";

        /// <summary>
        /// Unlike the rest of the class, these four names have no dot-separated Octopus prefix.
        /// </summary>
        public static readonly string RetentionPolicySet = "OctopusRetentionPolicySet";
        public static readonly string RetentionPolicyItemsToKeep = "OctopusRetentionPolicyItemsToKeep";
        public static readonly string RetentionPolicyDaysToKeep = "OctopusRetentionPolicyDaysToKeep";
        public static readonly string UseGuidedFailure = "OctopusUseGuidedFailure";

        public static bool IsActionVariable(string name)
        {
            // Matches the prefix followed by a dot, ignoring case. "Octopus.Action" alone,
            // "Octopus.ActionX" and indexed forms such as "Octopus.Action[web].Name" do not match.
            return name.StartsWith(ActionPrefix + ".", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Octopus.Action.X named for one action: Octopus.Action[name].X.
        /// </summary>
        public static string IndexActionVariableByKey(string name, string actionName)
        {
            // Cuts the prefix by its length. "Octopus.Action.Package.NuGetPackageId" with action
            // "web" gives "Octopus.Action[web].Package.NuGetPackageId". The name must start with
            // the prefix, and a name shorter than it throws.
            return ActionPrefix + "[" + actionName + "]" + name.Substring(ActionPrefix.Length);
        }

        /// <summary>
        /// Octopus.Action.X named for a step by its index, as earlier versions did: Octopus.Step[index].X.
        /// </summary>
        public static string IndexLegacyStepVariableByKey(string name, string index)
        {
            // Same cut as above: "Octopus.Action.Name" with index "2" gives
            // "Octopus.Step[2].Name".
            return "Octopus.Step[" + index + "]" + name.Substring(ActionPrefix.Length);
        }

        /// <summary>
        /// Every name in here begins with the action prefix and a dot, so IsActionVariable accepts
        /// all of them.
        /// </summary>
        public static class Action
        {
            public static readonly string Id = "Octopus.Action.Id";
            public static readonly string Name = "Octopus.Action.Name";
            public static readonly string TargetRoles = "Octopus.Action.TargetRoles";

            public static class Output
            {
                /// <summary>
                /// A prefix rather than a whole variable name.
                /// </summary>
                public static readonly string Prefix = "Octopus.Action.Output";
            }

            public static class Package
            {
                public static readonly string NuGetPackageId = "Octopus.Action.Package.NuGetPackageId";
                public static readonly string NuGetPackageVersion = "Octopus.Action.Package.NuGetPackageVersion";
                public static readonly string SkipIfAlreadyInstalled = "Octopus.Action.Package.SkipIfAlreadyInstalled";
            }
        }

        /// <summary>
        /// Step names begin with "Octopus.Step.", not the action prefix, so IsActionVariable
        /// rejects them. The legacy indexed form above uses "Octopus.Step[" instead.
        /// </summary>
        public static class Step
        {
            public static readonly string Id = "Octopus.Step.Id";
            public static readonly string Name = "Octopus.Step.Name";
        }

        public static class Deployment
        {
            public static readonly string Id = "Octopus.Deployment.Id";
            public static readonly string Name = "Octopus.Deployment.Name";
            public static readonly string Machines = "Octopus.Deployment.Machines";
            public static readonly string SpecificMachines = "Octopus.Deployment.SpecificMachines";

            /// <summary>
            /// The nesting mirrors the dots in the names: CreatedBy.Id is
            /// "Octopus.Deployment.CreatedBy.Id".
            /// </summary>
            public static class CreatedBy
            {
                public static readonly string Id = "Octopus.Deployment.CreatedBy.Id";
                public static readonly string Username = "Octopus.Deployment.CreatedBy.Username";
                public static readonly string DisplayName = "Octopus.Deployment.CreatedBy.DisplayName";
                public static readonly string EmailAddress = "Octopus.Deployment.CreatedBy.EmailAddress";
            }
        }

        public static class Environment
        {
            public static readonly string Id = "Octopus.Environment.Id";
            public static readonly string Name = "Octopus.Environment.Name";

            /// <summary>
            /// Role "web-server" gives "Octopus.Environment.MachinesInRole[web-server]". The role
            /// is inserted as given, without escaping.
            /// </summary>
            public static string MachinesInRole(string role)
            {
                return "Octopus.Environment.MachinesInRole[" + role + "]";
            }
        }

        public static class Machine
        {
            public static readonly string Id = "Octopus.Machine.Id";
            public static readonly string Name = "Octopus.Machine.Name";
        }

        public static class Project
        {
            public static readonly string Id = "Octopus.Project.Id";
            public static readonly string Name = "Octopus.Project.Name";
        }

        public static class ProjectGroup
        {
            public static readonly string Id = "Octopus.ProjectGroup.Id";
            public static readonly string Name = "Octopus.ProjectGroup.Name";
        }

        public static class Release
        {
            public static readonly string Number = "Octopus.Release.Number";
            public static readonly string Notes = "Octopus.Release.Notes";

            public static class Previous
            {
                public static readonly string Id = "Octopus.Release.Previous.Id";
                public static readonly string Number = "Octopus.Release.Previous.Number";
            }
        }

        public static class Task
        {
            public static readonly string Id = "Octopus.Task.Id";
            public static readonly string Name = "Octopus.Task.Name";
        }

        public static class Tentacle
        {
            public static class CurrentDeployment
            {
                public static readonly string RetentionPolicySubset = "Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset";
            }
        }

        public static class Version
        {
            public static readonly string LastMajor = "Octopus.Version.LastMajor";
            public static readonly string LastMinor = "Octopus.Version.LastMinor";
            public static readonly string NextPatch = "Octopus.Version.NextPatch";
        }

        public static class Web
        {
            public static readonly string ProjectLink = "Octopus.Web.ProjectLink";
            public static readonly string ReleaseLink = "Octopus.Web.ReleaseLink";
            public static readonly string DeploymentLink = "Octopus.Web.DeploymentLink";
        }
    }
}
