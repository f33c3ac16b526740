/*
 * Authorization rule that requires the principal to hold every listed permission, checked without
 * a project or environment. It also describes itself for documentation and reports its permissions
 * through GetRulePermissions. It must run after authentication has set the principal.
 */
using System;
using System.Linq;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public class PermissionRequiredRule : IAuthorizationRule, IProvidePermissionsRule
    {
        readonly Permission[] requiredPermissions;

        /// <summary>
        /// A null or empty list is rejected, so a constructed rule always demands at least one
        /// permission.
        /// </summary>
        public PermissionRequiredRule(params Permission[] requiredPermissions)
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
                // The permission names are wrapped in backticks, joined with "and", and followed
                // by "permission" pluralised according to how many there are.
                return String.Format("Access is restricted to users in teams with {0} {1}.", 
                    Humanize.ReadableJoin(requiredPermissions.Select(p => String.Concat("`", p, "`")), "and"),
                    Humanize.Plural("permission", requiredPermissions.Length));
            }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            // A missing principal here means the rule ran before authentication, which is a
            // pipeline-order error, so it throws rather than returning a 401 response.
            if (context.Principal == null)
            {
                throw new InvalidOperationException("This rule can only run in actions that follow authentication.");
            }

            // Every listed permission must pass; they are verified in array order.
            foreach (var permission in requiredPermissions)
            {
                context.Principal.VerifyAuthorizedFor(permission);
            }
        }

        public RulePermissions GetRulePermissions(object model)
        {
            // The model is ignored; the same fixed permissions are reported for every request.
            return new RulePermissions(null, null, requiredPermissions);
        }
    }
}
