/*
 * Decides whether a user holds a permission by flattening teams and user roles into
 * team-permission pairs when the set is built. A request is allowed when a team the user belongs
 * to grants the permission and that team's project and environment restrictions cover the request.
 * Otherwise, the refusal names the teams that could have granted it.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Documents.Security
{
    /// <summary>
    /// The permissions that teams grant: each team grants the permissions of its user roles to its
    /// members, restricted to the team's projects and environments where it names any. Whoever
    /// may administer the system holds every permission.
    /// </summary>
    public class PermissionSet : IPermissionSet
    {
        readonly List<KeyValuePair<Team, Permission>> grants;

        public PermissionSet(IEnumerable<Team> teams, IEnumerable<UserRole> userRoles)
        {
            // ToDictionary throws if two roles share an Id; a role id that a team names but that
            // is not supplied is skipped by the where clause.
            var roles = userRoles.ToDictionary(r => r.Id, r => r);
            grants = (from team in teams
                      from roleId in team.UserRoleIds
                      where roles.ContainsKey(roleId)
                      from permission in roles[roleId].GrantedPermissions
                      select new KeyValuePair<Team, Permission>(team, permission)).ToList();
        }

        public AuthorizationResult CheckAuthorized(Permission permission, string userId, IList<string> externalGroupIds, AuthorizationRequest request)
        {
            // The Authorized result is returned as soon as any one restricted grant covers the
            // request.
            if (GetRestrictions(permission, userId, externalGroupIds).Any(grant => grant.Covers(request)))
                return AuthorizationResult.Authorized;

            var teams = SuggestTeams(permission, request);
            return new AuthorizationResult(false, teams.Count == 0
                ? "No team grants the " + permission + " permission for this."
                : "Teams that grant the " + permission + " permission for this: " + string.Join(", ", teams) + ".");
        }

        public ReferenceCollection SuggestTeams(Permission permission, AuthorizationRequest request)
        {
            // A team that grants AdministerSystem matches any permission here, through Grants.
            return new ReferenceCollection(grants.Where(g => Grants(g.Value, permission) && Restrictions(g.Key).Covers(request)).Select(g => g.Key.Id));
        }

        public IList<RestrictedGrant> GetRestrictions(Permission permission, string userId, IList<string> externalGroupIds)
        {
            return grants.Where(g => Grants(g.Value, permission) && g.Key.MemberUserIds.Contains(userId))
                .Select(g => Restrictions(g.Key)).ToList();
        }

        /// <summary>
        /// AdministerSystem counts as every permission: a team granting it passes this test for
        /// whatever permission is requested.
        /// </summary>
        static bool Grants(Permission granted, Permission permission)
        {
            return granted == permission || granted == Permission.AdministerSystem;
        }

        /// <summary>
        /// Builds the team's restrictions keyed by "project" and "environment";
        /// RestrictedGrant.Covers decides what an empty collection means.
        /// </summary>
        static RestrictedGrant Restrictions(Team team)
        {
            return new RestrictedGrant(team.Id, new Dictionary<string, ReferenceCollection>
            {
                { "project", team.ProjectIds },
                { "environment", team.EnvironmentIds }
            });
        }
    }
}
