/*
 * Authentication rule that vetoes the request with a 401 error response when no principal is
 * attached. When a principal is present, it leaves the context unchanged.
 */
using Nancy;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security 
{

    public class AuthenticatedRule : IAuthorizationRule
    {
        public string Description
        {
            get { return "Users must be authenticated with an API key to perform this action."; }
        }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if (context.Principal == null)
            {
                // Setting a veto response instead of throwing lets the pipeline return a normal
                // 401 to the client.
                context.VetoResponse =
                    ErrorResponse.FromMessage(HttpStatusCode.Unauthorized,
                        "You must be logged in to perform this action. Please provide a valid API key or log in again.");
            }
        }
    }
}
