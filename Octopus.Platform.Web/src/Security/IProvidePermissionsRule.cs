/*
 * Lets a rule report the project, environment and permissions a given model requires.
 */
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public interface IProvidePermissionsRule : IRule
    {
        RulePermissions GetRulePermissions(object model);
    }
}
