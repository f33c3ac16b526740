/*
 * Builds a predicate that says whether a principal holds a variable permission for every project
 * and environment a variable's scope covers. StartPermissionCheck does an optional up-front check
 * and then returns a closure. For each variable, the closure expands the project, environment and
 * machine scopes into lists. CheckPermissions tests each project/environment pair and memoises the
 * answers in a dictionary shared by all calls to that closure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;

namespace Octopus.Platform.Web.Security
{
    public static class VariablePermissions
    {
        /// <summary>
        /// With soft false, this throws up front unless the principal holds the permission for the
        /// owner's project across all environments. projectId stays null when the owner is not a
        /// Project, so the check then runs without a project.
        /// </summary>
        public static Func<VariableDeclaration, bool> StartPermissionCheck(Permission permission, IHaveVariables owner, IOctopusPrincipal principal, List<Machine> machines, Lifecycle lifecycle = null, bool soft = false)
        {
            string projectId = null;
            var project = owner as Project;
            ReferenceCollection projectGroupEnvironments = null;
            if (project != null)
                projectId = project.Id;

            if (lifecycle != null)
            {
                // The lifecycle's allowed environments become the fallback environment list for
                // any variable that has no environment scope.
                projectGroupEnvironments = new ReferenceCollection(lifecycle.GetAllowedEnvironments());
            }

            if (soft == false)
            {
                principal.VerifyAuthorizedFor(permission, projectId, "environments-*");
            }

            // The cache is keyed by project, environment and the unscoped flag, and lives as long
            // as the returned closure, so repeated pairs across variables cost one lookup.
            var permissions = new Dictionary<Tuple<string, string, bool>, bool>();
            // The map is built on first use only, so it is never built when no variable has a
            // machine scope. ToDictionary throws if two machines share an Id.
            var machineEnvironments = new Lazy<Dictionary<string, ReferenceCollection>>(() => machines.ToDictionary(m => m.Id, m => m.EnvironmentIds));
            return v =>
            {
                ScopeValue values;
                v.Scope.TryGetValue(ScopeField.Project, out values);
                var projects = values != null ? new ReferenceCollection(values) : new ReferenceCollection();

                v.Scope.TryGetValue(ScopeField.Environment, out values);
                // The flag is read before machine environments are added below, so a variable
                // scoped only to machines still counts as environment-unscoped.
                var isEnvUnscoped = values == null || values.Count == 0;
                var environments = values != null ? new ReferenceCollection(values) : projectGroupEnvironments != null ? new ReferenceCollection(projectGroupEnvironments) : new ReferenceCollection();

                ReferenceCollection machineEnvironmentIds;
                // Each listed machine adds its environments; machine ids missing from the supplied
                // machines list are skipped silently.
                if (v.Scope.TryGetValue(ScopeField.Machine, out values))
                {
                    foreach (string machine in values)
                    {
                        if (machineEnvironments.Value.TryGetValue(machine, out machineEnvironmentIds))
                            environments.AddRange(machineEnvironmentIds);
                    }
                }

                // All stops at the first false, and because CheckPermissions yields lazily, the
                // remaining pairs are never checked or cached.
                return CheckPermissions(permission, principal, projects, projectId, environments, isEnvUnscoped, permissions).All(a => a);
            };
        }

        static IEnumerable<bool> CheckPermissions(Permission permission, IOctopusPrincipal principal, ReferenceCollection projects, string projectId, ReferenceCollection environments, bool isUnscoped, Dictionary<Tuple<string, string, bool>, bool> permissions)
        {
            // An empty project scope falls back to the owner's project id, and an empty
            // environment list yields a single null environment, so at least one check always
            // runs. Projects {P1,P2} with environments {E1} give the checks (P1,E1) and (P2,E1).
            foreach (string prj in projects.DefaultIfEmpty(projectId))
            {
                foreach (string env in environments.DefaultIfEmpty((string)null))
                {
                    Tuple<string, string, bool> perm = Tuple.Create(prj, env, isUnscoped);
                    bool isAuthorized;
                    if (!permissions.TryGetValue(perm, out isAuthorized))
                    {
                        isAuthorized = principal.IsAuthorizedFor(permission, prj, env)
                                       // Checking the "Unscoped" version of the permission implicitly includes the "Scoped" version of the permission
                                       || (isUnscoped && permission == Permission.VariableViewUnscoped && principal.IsAuthorizedFor(Permission.VariableView, prj, "environments-*"))
                                       || (isUnscoped && permission == Permission.VariableEditUnscoped && principal.IsAuthorizedFor(Permission.VariableEdit, prj, "environments-*"));
                        permissions.Add(perm, isAuthorized);
                    }

                    yield return isAuthorized;
                }
            }
        }
    }
}
