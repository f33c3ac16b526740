/*
 * Rule that demands AdministrationConfigure, reusing the base rule's checks and changing only the
 * description text.
 */
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Web.Security
{
    public class AdministratorsOnlyRule : PermissionRequiredRule
    {
        public AdministratorsOnlyRule() : base(Permission.AdministrationConfigure)
        {
        }

        public override string Description {
            get
            {
                return "Only Octopus Administrators can perform this action.";
            }
        }
    }
}
