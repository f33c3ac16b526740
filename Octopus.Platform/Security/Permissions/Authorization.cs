using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Model;

namespace Octopus.Platform.Security.Permissions
{
    /// <summary>
    /// The documents a permission is asked for; "projects-*" stands for any project.
    /// </summary>
    public class AuthorizationRequest
    {
        public AuthorizationRequest(IEnumerable<string> documentIds)
        {
            DocumentIds = documentIds.ToList();
        }

        public IList<string> DocumentIds { get; private set; }
    }

    public class AuthorizationResult
    {
        public static readonly AuthorizationResult Authorized = new AuthorizationResult(true, null);

        public AuthorizationResult(bool isAuthorized, string helpText)
        {
            IsAuthorized = isAuthorized;
            HelpText = helpText;
        }

        public bool IsAuthorized { get; private set; }
        public string HelpText { get; private set; }
    }

    /// <summary>
    /// One grant of a permission, with the ids it is restricted to per scope ("project",
    /// "environment"); a scope without ids is not restricted.
    /// </summary>
    public class RestrictedGrant
    {
        readonly Dictionary<string, ReferenceCollection> restrictions = new Dictionary<string, ReferenceCollection>(StringComparer.OrdinalIgnoreCase);

        public RestrictedGrant(string teamId, IDictionary<string, ReferenceCollection> restrictions)
        {
            TeamId = teamId;
            foreach (var restriction in restrictions.Where(r => r.Value.Count != 0))
                this.restrictions.Add(restriction.Key, restriction.Value);
        }

        public string TeamId { get; private set; }

        public ReferenceCollection For(string scope)
        {
            ReferenceCollection ids;
            return restrictions.TryGetValue(scope, out ids) ? ids : new ReferenceCollection();
        }

        /// <summary>
        /// True when every document id of a restricted scope (its group "projects" for the scope
        /// "project") is one the grant names, or the group's wildcard.
        /// </summary>
        public bool Covers(AuthorizationRequest request)
        {
            return restrictions.All(restriction => request.DocumentIds
                .Where(id => id.StartsWith(restriction.Key + "s-", StringComparison.OrdinalIgnoreCase))
                .All(id => id.EndsWith("-*") || restriction.Value.Contains(id)));
        }
    }

    public interface IPermissionSet
    {
        AuthorizationResult CheckAuthorized(Permission permission, string userId, IList<string> externalGroupIds, AuthorizationRequest request);
        ReferenceCollection SuggestTeams(Permission permission, AuthorizationRequest request);
        IList<RestrictedGrant> GetRestrictions(Permission permission, string userId, IList<string> externalGroupIds);
    }

    public static class PermissionInfo
    {
        static readonly Permission[] Unrestrictable = { Permission.AdministerSystem, Permission.AdministrationConfigure };

        public static IList<string> GetSupportedRestrictions(Permission permission)
        {
            return Unrestrictable.Contains(permission) ? new string[0] : new[] { "project", "environment" };
        }

        public static string GetDescription(Permission permission)
        {
            return Util.Humanize.Words(permission.ToString());
        }
    }
}
