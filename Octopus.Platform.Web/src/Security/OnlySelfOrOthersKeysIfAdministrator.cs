/*
 * Authorizes API key requests by the userId route parameter. A missing or blank id gets a
 * bad-request veto. An id other than the current principal's, compared without regard to case, is
 * refused unless that principal is an Octopus administrator, and Description is used as the
 * refusal message.
 */
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public class OnlySelfOrOthersKeysIfAdministrator: IAuthorizationRule
    {
        public string Description
        {
            get { return "Only Octopus Administrators can list or modify the API keys of other users."; }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            string userId = context.Parameters.userId;
            if (string.IsNullOrWhiteSpace(userId))
            {
                context.VetoResponse = ErrorResponse.BadRequest("No ID was provided.");
                return;
            }
            
            if (!userId.Equals(OctopusPrincipal.Current.Id, System.StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.Current.IsOctopusAdministrator())
			{
				context.VetoResponse = ErrorResponse.Unauthorized(Description);
			}
		}
    }
}
