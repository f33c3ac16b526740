/*
 * Authorization rule requiring the authenticated principal to hold every listed permission,
 * checked against wildcard environment and project scopes. The constructor rejects a null or empty
 * list, so a rule always checks at least one permission.
 */
using System;
using System.Linq;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// Checks that actions are performed by an authenticated user who has the requested
    /// permissions across all environments and projects.
    /// </summary>
    public class ScopedPermissionDeferredRule : IAuthorizationRule
    {
        private readonly Permission[] requiredPermissions;

        /// <summary>
        /// Because of params, calling the constructor with no arguments passes an empty array,
        /// which reaches the length check and throws ArgumentOutOfRangeException.
        /// </summary>
        public ScopedPermissionDeferredRule(params Permission[] requiredPermissions)
        {
            if (requiredPermissions == null)
            {
                throw new ArgumentNullException("requiredPermissions");
            }

            if (requiredPermissions.Length == 0)
            {
                throw new ArgumentOutOfRangeException("requiredPermissions", "At least one permission must be specified");
            }

            this.requiredPermissions = requiredPermissions;
        }

        public virtual string Description
        {
            get
            {
                // Each permission is wrapped in backticks and the names are joined with "and", and
                // the noun is made plural according to the count.
                return string.Format(
                        "Access is restricted to users in teams with {0} {1} covering relevant resources.",
                        requiredPermissions.Select(p => "`" + p + "`").ReadableJoin("and"),
                        "permission".Plural(requiredPermissions.Length));
            }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // A missing principal means the rule ran before authentication. This is thrown as a
            // setup error rather than set as a veto.
            if (context.Principal == null)
            {
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");
            }

            // No veto is set here. The outcome rests on VerifyAuthorizedFor, which is called once
            // per permission with the scopes "environments-*" and "projects-*".
            foreach (var permission in this.requiredPermissions)
            {
                context.Principal.VerifyAuthorizedFor(permission, new[] { "environments-*", "projects-*" });
            }
        }
    }
}
