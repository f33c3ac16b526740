/*
 * Vetoes every request other than GET or HEAD made by the principal whose Id is "users-guest". The
 * unauthorized response explains that guest changes cannot be saved. Requests with no principal
 * pass untouched.
 */
using System.Security.Principal;

namespace Octopus.Platform.Web.Api
{
    public class ReadOnlyGuestAccessRule : IAuthorizationRule
    {
        public string Description { get; private set; }

        public void AuthorizeAction(ISpecialRuleContext context)
        {
            if (context.Principal != null && context.Principal.Id == "users-guest" && context.Request.Method != "GET" && context.Request.Method != "HEAD")
            {
                context.VetoResponse = ErrorResponse.Unauthorized("Sorry, but you are signed in as an anonymous guest account, so your changes cannot be persisted. Please contact your Octopus administrator to request a standard user account instead.");
            }
        }
    }
}
