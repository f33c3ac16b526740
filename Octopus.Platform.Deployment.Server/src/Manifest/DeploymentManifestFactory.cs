/*
 * Builds the flat list of variable declarations that a release or a deployment carries, by running
 * a fixed series of collectors that each append to one shared VariableCollection. Release creation
 * runs only the entity, step, initiator and user collectors, with no release and no environment. A
 * deployment manifest also adds machine lists, role groupings, web links, machine- and
 * action-scoped overrides, retention, guided failure, skip behaviour and previous-release details.
 * Scoping is carried on each declaration as a ScopeSpecification, so one name can appear several
 * times with different scopes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using Octopus.Platform.Web;
using Octopus.Platform.Web.WebRoutes;

namespace Octopus.Platform.Deployment.Server.Manifest
{
    using Deployment = Octopus.Platform.Documents.Model.Projects.Deployment;

    public static class DeploymentManifestFactory
    {
        /// <summary>
        /// Passes null for the release and the environment, so the step collector adds no package
        /// versions and the user collector slices with an empty scope.
        /// </summary>
        public static VariableCollection CreateReleaseCreationVariables(Project project,
            DeploymentProcess process,
            ProjectGroup projectGroup,
            VariableCollection projectVariables,
            User initiator,
            VariableCollection libraryVariables)
        {
            var variableCollection = new VariableCollection();
            CollectEntityContributionVariables(variableCollection, project, projectGroup);
            CollectStepVariables(null, process, variableCollection);
            CollectInitiatorVariables(initiator, variableCollection);
            CollectUserVariables(project, null, projectVariables, libraryVariables, variableCollection);

            return variableCollection;
        }

        /// <summary>
        /// Collectors run in the order below and each appends to the same collection, so user
        /// variables land after all built-in ones and historical variables come last.
        /// </summary>
        public static VariableCollection CreateManifestVariables(IMasterKeyEncryption encryption,
            Deployment deployment,
            Project project,
            DeploymentProcess process,
            DeploymentEnvironment environment,
            Release release,
            ServerTask task,
            IEnumerable<Machine> environmentMachines,
            RetentionPeriod tentacleRetentionPeriod,
            ProjectGroup projectGroup,
            User initiator,
            VariableCollection projectVariables,
            VariableCollection libraryVariables,
            Release previousRelease)
        {
            var variableCollection = new VariableCollection();
            // Each contributor writes its own variables into the result, in the order the
            // arguments are given.
            CollectEntityContributionVariables(variableCollection, deployment, project, projectGroup, environment, release, task);
            CollectMachines(deployment, environmentMachines, variableCollection);
            CollectMachineByRoleVariables(environmentMachines, variableCollection);
            CollectWebLinkVariables(deployment, project, release, variableCollection);
            CollectMachineScopedVariables(environmentMachines, variableCollection);
            CollectStepVariables(release, process, variableCollection);
            CollectInitiatorVariables(initiator, variableCollection);
            CollectRetentionPolicyVariables(tentacleRetentionPeriod, variableCollection);
            CollectGuidedFailureVariables(variableCollection, deployment, environment);
            CollectSkipBehaviourVariables(variableCollection, deployment, project);
            CollectUserVariables(project, environment, projectVariables, libraryVariables, variableCollection);
            CollectHistoricalVariables(previousRelease, variableCollection);

            return variableCollection;
        }

        private static void CollectMachines(Deployment deployment, IEnumerable<Machine> environmentMachines, VariableCollection result)
        {
            // Machine ids are joined with commas, for example "Machines-1" and "Machines-2" give
            // "Machines-1,Machines-2". An empty machine list gives an empty string.
            result.Add(SpecialVariables.Deployment.Machines, string.Join(",", environmentMachines.Select(x => x.Id)));
            // The specific-machines variable is added only when the deployment names at least one
            // machine.
            if (deployment.SpecificMachineIds.Any())
                result.Add(SpecialVariables.Deployment.SpecificMachines, string.Join(",", deployment.SpecificMachineIds));
        }

        static void CollectHistoricalVariables(Release previousRelease, VariableCollection result)
        {
            // A first release has no predecessor, so neither previous-release variable is added.
            if (previousRelease != null)
            {
                result.Add(SpecialVariables.Release.Previous.Id, previousRelease.Id);
                result.Add(SpecialVariables.Release.Previous.Number, previousRelease.Version);
            }
        }

        private static void CollectSkipBehaviourVariables(VariableCollection result, Deployment deployment, Project project)
        {
            // The project-wide default is added unscoped.
            if (project.DefaultToSkipIfAlreadyInstalled)
            {
                result.Add(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, true.ToString());
            }

            // A forced redeployment adds a second declaration of the same name with the value
            // False and a Private scope, so both declarations stay in the result.
            if (deployment.ForcePackageRedeployment)
            {
                var scopeSpecification = new ScopeSpecification
                {
                    { ScopeField.Private, new ScopeValue(true.ToString()) }
                };

                result.Add(new VariableDeclaration(SpecialVariables.Action.Package.SkipIfAlreadyInstalled, false.ToString(), scopeSpecification));
            }
        }

        /// <summary>
        /// The initiator is dereferenced here, so both callers must pass a non-null user.
        /// </summary>
        static void CollectInitiatorVariables(User initiator, VariableCollection result)
        {
            result.Add(SpecialVariables.Deployment.CreatedBy.Id, initiator.Id);
            result.Add(SpecialVariables.Deployment.CreatedBy.Username, initiator.Username);
            result.Add(SpecialVariables.Deployment.CreatedBy.DisplayName, initiator.DisplayName);
            result.Add(SpecialVariables.Deployment.CreatedBy.EmailAddress, initiator.EmailAddress);
        }

        private static void CollectGuidedFailureVariables(VariableCollection result, Deployment deployment, DeploymentEnvironment environment)
        {
            result.Add(SpecialVariables.UseGuidedFailure, deployment.UseGuidedFailure.ToString());
        }

        /// <summary>
        /// For each action, fills a scratch collection with the selected package version, then the
        /// step's and the action's own contributions. It then re-adds every entry scoped to that
        /// action's Id. Entries that count as action variables also get two unscoped copies: one
        /// keyed by the action's name and one keyed by its legacy numeric index.
        /// </summary>
        private static void CollectStepVariables(Release release, DeploymentProcess process, VariableCollection result)
        {
            foreach (var step in process.Steps)
            {
                foreach (var action in step.Actions)
                {
                    // The index comes from the action's position in the whole process and is later
                    // written with the invariant culture, for example 3 becomes "3".
                    var index = process.GetActionIndex(action);
                    var actionVariables = new VariableCollection();
                    if (release != null)
                    {
                        var packageVersion = release.GetSelectedPackageVersion(action);
                        // A missing or whitespace-only version adds nothing.
                        if (!string.IsNullOrWhiteSpace(packageVersion))
                            actionVariables.Add(SpecialVariables.Action.Package.NuGetPackageVersion, packageVersion);
                    }

                    // The step's values go in before the action's, and both go into the same
                    // scratch collection.
                    step.ContributeVariables(actionVariables);
                    action.ContributeVariables(actionVariables);


                    var scopeSpecification = new ScopeSpecification
                    {
                        { ScopeField.Action, new ScopeValue(action.Id) }
                    };

                    foreach (var variable in actionVariables)
                        result.Add(new VariableDeclaration(variable.Name, variable.ToPropertyValue(), scopeSpecification));

                    // These copies carry no scope, so they can be read outside the action that
                    // produced them.
                    foreach (var variable in actionVariables.Where(variable => SpecialVariables.IsActionVariable(variable.Name)))
                    {
                        result.Add(SpecialVariables.IndexActionVariableByKey(variable.Name, action.Name), variable.ToPropertyValue());
                        result.Add(SpecialVariables.IndexLegacyStepVariableByKey(variable.Name, index.ToString(CultureInfo.InvariantCulture)), variable.ToPropertyValue());
                    }
                }
            }
        }

        /// <summary>
        /// The release is dereferenced here, so only the manifest path, which supplies a release,
        /// can call this.
        /// </summary>
        private static void CollectWebLinkVariables(Deployment deployment, Project project, Release release, VariableCollection result)
        {
            result.Add(SpecialVariables.Web.DeploymentLink,
                RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Deployments.Show, new { ID = deployment.Id })));

            result.Add(SpecialVariables.Web.ReleaseLink,
                RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Releases.Show, new { ID = release.Id })));

            result.Add(SpecialVariables.Web.ProjectLink,
                RemoveTilde(UrlTemplate.Resolve(WebRoutes.Web.Projects.Show, new { ID = project.Id })));
        }

        /// <summary>
        /// Strips a single leading "~" from a resolved route: "~/x" becomes "/x", and "~~x" becomes
        /// "~x". A path without a tilde is returned unchanged.
        /// </summary>
        private static string RemoveTilde(string relativePath)
        {
            if (relativePath.StartsWith("~"))
            {
                return relativePath.Substring(1);
            }

            return relativePath;
        }

        /// <summary>
        /// Each machine's contributions are re-added with a Machine scope set to that machine's Id.
        /// </summary>
        private static void CollectMachineScopedVariables(IEnumerable<Machine> environmentMachines, VariableCollection result)
        {
            foreach (var machine in environmentMachines)
            {
                var overrideVariables = new VariableCollection();
                machine.ContributeVariables(overrideVariables);

                var scopeSpecification = new ScopeSpecification { { ScopeField.Machine, new ScopeValue(machine.Id) } };

                foreach (var variable in overrideVariables)
                    result.Add(new VariableDeclaration(variable.Name, variable.ToPropertyValue(), scopeSpecification));
            }
        }

        /// <summary>
        /// Flattens the machines into machine/role pairs and groups them by role, ignoring case, so
        /// "Web" and "web" form one group. The group key is the first spelling met. A machine with
        /// no roles adds nothing. The VariableDictionary then turns each role's machine ids into
        /// variables, which are copied into the result without a scope.
        /// </summary>
        private static void CollectMachineByRoleVariables(IEnumerable<Machine> environmentMachines, VariableCollection result)
        {
            var dict = new VariableDictionary();
            var grouped = environmentMachines
                .SelectMany(m => m.Roles, (m, r) => new { m, r })
                .GroupBy(mr => mr.r, mr => mr.m, StringComparer.OrdinalIgnoreCase);

            foreach (var entries in grouped)
                dict.SetMachinesInRole(entries.Key, new ReferenceCollection(entries.Select(m => m.Id)));

            foreach (var variable in dict)
                result.Add(variable.Name, variable.Value);
        }

        /// <summary>
        /// Each contributor writes straight into the result, in argument order.
        /// </summary>
        private static void CollectEntityContributionVariables(VariableCollection result, params IContributeVariables[] contributors)
        {
            foreach (var contributor in contributors)
                contributor.ContributeVariables(result);
        }

        /// <summary>
        /// The subset and set declarations are always added, even for keep-forever policies. The
        /// set is a template that refers to environment, project, action, machine and subset
        /// variables through #{...} references. The count variables follow only for policies with a
        /// limit.
        /// </summary>
        private static void CollectRetentionPolicyVariables(RetentionPeriod retentionPolicy, VariableCollection result)
        {
            result.Add(new VariableDeclaration(SpecialVariables.Tentacle.CurrentDeployment.RetentionPolicySubset, "<default>", null));
            result.Add(new VariableDeclaration(
                SpecialVariables.RetentionPolicySet,
                "#{Octopus.Environment.Id}/#{Octopus.Project.Id}/Step-#{Octopus.Action.Name}/#{Octopus.Machine.Id}/#{Octopus.Tentacle.CurrentDeployment.RetentionPolicySubset}",
                null
                ));

            // A keep-forever policy stops here, so neither count variable is written.
            if (retentionPolicy.ShouldKeepForever) return;

            // Only the variable matching the unit is added, for example Items with a quantity of 5
            // gives ItemsToKeep "5". Any other unit adds neither variable.
            if (retentionPolicy.Unit == RetentionUnit.Items)
                result.Add(SpecialVariables.RetentionPolicyItemsToKeep, retentionPolicy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
            if (retentionPolicy.Unit == RetentionUnit.Days)
                result.Add(SpecialVariables.RetentionPolicyDaysToKeep, retentionPolicy.QuantityToKeep.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Slices the project and library sets by the environment when one is given, otherwise by
        /// an empty scope. Each result gets an IsUserVariable=True scope. Only project variables
        /// also get a Project scope.
        /// </summary>
        private static void CollectUserVariables(Project project, DeploymentEnvironment environment, VariableCollection projectVariables, VariableCollection libraryVariables,
            VariableCollection result)
        {
            var scope = new ScopeSpecification();
            if (environment != null)
            {
                scope[ScopeField.Environment] = new ScopeValue(environment.Id);
            }

            foreach (var variable in projectVariables.Slice(scope))
            {
                // Scope additions go on the value returned by Duplicate, not on the sliced
                // variable itself.
                var duplicate = variable.Duplicate();
                duplicate.Scope.Add(ScopeField.Project, new ScopeValue(project.Id));
                duplicate.Scope.Add(ScopeField.IsUserVariable, new ScopeValue(bool.TrueString));

                // Any role-targeted copy is added before the declaration it came from.
                CreateTargetedVersionIfNeeded(result, duplicate);

                result.Add(duplicate);
            }

            foreach (var variable in libraryVariables.Slice(scope))
            {
                var duplicate = variable.Duplicate();
                duplicate.Scope.Add(ScopeField.IsUserVariable, new ScopeValue(bool.TrueString));

                CreateTargetedVersionIfNeeded(result, duplicate);

                result.Add(duplicate);
            }
        }

        /// <summary>
        /// When a declaration has a non-empty TargetRole scope, adds an extra copy with a new Guid
        /// Id in which that scope is moved to Role. For example, TargetRole {"web"} yields a copy
        /// scoped to Role {"web"}, and the original keeps its TargetRole. The fresh Id keeps the
        /// two declarations distinct.
        /// </summary>
        static void CreateTargetedVersionIfNeeded(VariableCollection result, VariableDeclaration scoped)
        {
            ScopeValue targetedRoles;
            if (scoped.Scope.TryGetValue(ScopeField.TargetRole, out targetedRoles) && targetedRoles.Any())
            {
                var duplicate = scoped.Duplicate();
                duplicate.Id = Guid.NewGuid().ToString();
                duplicate.Scope.Remove(ScopeField.TargetRole);
                duplicate.Scope.Add(ScopeField.Role, targetedRoles);

                result.Add(duplicate);
            }
        }
    }
}
