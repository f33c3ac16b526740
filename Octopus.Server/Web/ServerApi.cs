using System;
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web;
using Octopus.Platform.Web.Api;
using Octopus.Shared.Configuration;
using Raven.Client;

namespace Octopus.Server.Web
{
    /// <summary>
    /// The server's own routes: the API's root document, and the registration of users (open
    /// until the first user, who becomes an administrator; administrators only after that).
    /// </summary>
    public class ServerApi : ApiDefinition
    {
        public const string ApiVersion = "3.0.0";

        public ServerApi()
        {
            Get["/api"] = CustomAction<RootResource, RootResponder>().AllowAnonymousAccess();
            Post["/api/users/register"] = CustomAction<UserResource, RegisterResponder>().AllowAnonymousAccess();
        }

        public class RootResponder : CustomActionResponder<RootResponder>
        {
            protected override Response Execute()
            {
                var root = new RootResource
                {
                    Application = "Octopus",
                    Version = typeof(ServerApi).Assembly.GetName().Version.ToString(),
                    ApiVersion = ApiVersion,
                    Links = LinkCollection.Self("~/api").Add("Register", "~/api/users/register")
                };
                return Response.AsOctopusJson(root);
            }
        }

        public class RegisterResponder : CustomActionResponder<RegisterResponder>
        {
            readonly IDocumentSession session;
            readonly WebPortalConfiguration webPortal;

            public RegisterResponder(IDocumentSession session, WebPortalConfiguration webPortal)
            {
                this.session = session;
                this.webPortal = webPortal;
            }

            protected override Response Execute()
            {
                // With Active Directory authentication the directory checks the password: a user name is enough.
                var usesPasswords = webPortal.AuthenticationMode == AuthenticationMode.UsernamePassword;
                var command = Bind<RegisterCommand>();
                if (command == null || string.IsNullOrWhiteSpace(command.Username) || (usesPasswords && string.IsNullOrWhiteSpace(command.Password)))
                    return ErrorResponse.BadRequest(usesPasswords ? "A username and a password are required." : "A username is required.");

                var isFirstUser = !session.Query<User>().Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30))).Any(u => u.Id != Authenticator.GuestUserId);
                if (!isFirstUser && (OctopusPrincipal == null || !OctopusPrincipal.IsOctopusAdministrator()))
                    return ErrorResponse.Unauthorized("Only an administrator can register users once the first user exists.");

                var user = new User
                {
                    Username = command.Username.Trim(),
                    DisplayName = string.IsNullOrWhiteSpace(command.DisplayName) ? command.Username.Trim() : command.DisplayName.Trim(),
                    EmailAddress = command.EmailAddress,
                    IsActive = command.IsActive,
                    IdentificationToken = Guid.NewGuid()
                };
                if (usesPasswords) user.SetPassword(command.Password);
                session.Store(user);

                if (isFirstUser)
                {
                    var administrators = new UserRole { Name = "System administrator" };
                    administrators.GrantedPermissions.Add(Permission.AdministerSystem);
                    session.Store(administrators);
                    var team = new Team { Name = "Octopus Administrators" };
                    team.MemberUserIds.Add(user.Id);
                    team.UserRoleIds.Add(administrators.Id);
                    session.Store(team);
                }

                session.SaveChanges();
                return Response.AsOctopusJson(ResourceMapper.ConvertTo<UserResource>(user), HttpStatusCode.Created);
            }
        }
    }
}
