/*
 * Describes the authenticated user for the web layer as an IPrincipal, an IIdentity and a Nancy
 * IUserIdentity all at once. Because of this, the same object can sit in Nancy's CurrentUser and
 * be read back by a cast. It answers team membership and permission questions for given document
 * ids.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Nancy.Security;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// The user a request runs as, with the team and permission questions the rules ask.
    /// </summary>
    public interface IOctopusPrincipal : IPrincipal, IIdentity, IUserIdentity
    {
        string Id { get; }
        string Username { get; }
        string DisplayName { get; }
        string EmailAddress { get; }
        bool IsInTeam(string teamId);
        bool IsInAnyTeam(IEnumerable<string> teamIds);
        IList<string> GetTeams();
        bool IsOctopusAdministrator();
        void VerifyIsOctopusAdministrator();
        AuthorizationResult CheckAuthorizedFor(Permission permission, params string[] documentIds);
        bool IsAuthorizedFor(Permission permission, params string[] documentIds);
        ReferenceCollection SuggestTeams(Permission permission, params string[] documentIds);
        IList<RestrictedGrant> GetRestrictions(Permission permission);
        void VerifyAuthorizedFor(Permission permission, params string[] documentIds);
    }
}
