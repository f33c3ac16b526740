/*
 * Authorization rule for endpoints that take a user id: callers may see their own details, and
 * only administrators may see anyone else's.
 */
using System;
using Octopus.Platform.Security;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// Designed for use on user principal endpoints and restricts other users details from being exposed
    /// </summary>
    public class OnlySelfOrOthersIfAdministrator : IAuthorizationRule
    {
        public string Description
        {
            get { return "Only Octopus Administrators can request user information about another user."; }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            string id = context.Parameters.id;

            // A blank or absent id gets a bad request before any identity check.
            if (string.IsNullOrWhiteSpace(id))
            {
                context.VetoResponse = ErrorResponse.BadRequest("No ID was provided.");
                return;
            }

            // The id is compared to the current principal's id, ignoring case. A mismatch by a
            // non-administrator sets an unauthorized veto rather than throwing.
            if (!id.Equals(OctopusPrincipal.Current.Id, StringComparison.OrdinalIgnoreCase) &&
                !OctopusPrincipal.Current.IsOctopusAdministrator())
            {
                context.VetoResponse = ErrorResponse.Unauthorized(Description);
            }
        }
    }
}
