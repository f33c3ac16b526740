/*
 * Before a machine is stored, rewrites each of its role names to the casing of a matching role
 * already recorded in the RolesInUse index. Roles that differ only in letter case then share one
 * display name.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Client.Model;
using Raven.Client;

namespace Octopus.Platform.Web.Api.PersistenceRules
{
    public class NormalizeMachineRoleRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description
        {
            get { return ""; }
        }

        public IDocumentSession Session { get; set; }

        protected override void AfterMapBeforeStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            // Only roles tied to at least one environment count. Grouping by lowercase name and
            // keeping the first of each group stops ToDictionary from throwing when two spellings
            // collide.
            var allRoles = Session.Query<RolesInUse.Result, RolesInUse>().FetchAllUnsynchronized()
                .Where(r => r.EnvironmentIds.Any())
                .GroupBy(r => r.RoleDisplayName.ToLower(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First());

            var normalized = NormalizeRoles(allRoles, model.Roles);
            model.Roles.ReplaceAll(normalized);
        }

        public System.Collections.Generic.IEnumerable<string> NormalizeRoles(System.Collections.Generic.Dictionary<string, RolesInUse.Result> allRoles, Octopus.Platform.Model.ReferenceCollection machineRoles)
        {
            // Example: with "Web-Server" indexed, a role "web-server" becomes "Web-Server", while
            // an unindexed "db" is kept as given.
            return machineRoles.Select(role => allRoles.ContainsKey(role.ToLower()) ? allRoles[role.ToLower()].RoleDisplayName : role).ToList();
        }
    }
}
