/*
 * Holds the signed-in user's identity, team ids, external group ids and permission set, and
 * answers team and permission questions for the request. CreateFrom copies the user's fields into
 * an instance whose setters are private. The static Current reads that instance back from
 * Thread.CurrentPrincipal, so it must be assigned there before rules call it. Permission checks
 * hand the user id, external group ids and the non-blank document ids to the stored permission
 * set, and the Verify methods turn a denial into OctopusSecurityException. The same object also
 * serves as the principal, the identity and Nancy's user identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nancy.Security;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// Represents a user of Octopus
    /// This will be stored at the start of a request and will contain the effective permissions
    /// of the user for the course of the request.
    /// </summary>
    public class OctopusPrincipal : IOctopusPrincipal
    {
        private readonly ILog log = Log.Octopus();

        /// <summary>
        /// The db id of the user
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// The username of the user.
        /// </summary>
        public string Username { get; private set; }

        /// <summary>
        /// The friendly name of the user.
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// The email address of the user
        /// </summary>
        public string EmailAddress { get; private set; }

        /// <summary>
        /// Gets the Identification Token of the user.
        /// </summary>
        public Guid IdentificationToken { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the user is active.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// The logical thingy we used to establish the user
        /// </summary>
        public string EstablishedWith { get; private set; }

        /// <summary>
        /// We need to internally store the permission set this user had on creation for comparisons
        /// </summary>
        IPermissionSet PermissionSet { get; set; }

        /// <summary>
        /// Internal storage array for all the team ids of the teams (roles) this user belongs to
        /// </summary>
        string[] Roles { get; set; }

        /// <summary>
        /// Only externalGroupIds may be null, becoming empty; the other checked arguments throw
        /// ArgumentNullException. Roles and group ids are copied with ToArray, so later changes to
        /// the caller's lists do not reach the principal.
        /// </summary>
        public static OctopusPrincipal CreateFrom(User user, IList<string> roles, IList<string> externalGroupIds, IPermissionSet permissionSet, string establishedWith)
        {
            if (user == null) throw new ArgumentNullException("user");
            if (roles == null) throw new ArgumentNullException("roles");
            if (permissionSet == null) throw new ArgumentNullException("permissionSet");
            if (establishedWith == null) throw new ArgumentNullException("establishedWith");

            var principal = new OctopusPrincipal();
            principal.Id = user.Id;
            principal.Username = user.Username;
            principal.DisplayName = user.DisplayName;
            principal.EmailAddress = user.EmailAddress;
            principal.IsActive = user.IsActive;
            principal.Roles = roles.ToArray();
            principal.PermissionSet = permissionSet;
            principal.EstablishedWith = establishedWith;
            principal.ExternalGroupIds = (externalGroupIds ?? new string[0]).ToArray();
            principal.IdentificationToken = user.IdentificationToken;

            // A blank display name falls back to the username, so Name is never blank while
            // Username is set.
            if (string.IsNullOrWhiteSpace(principal.DisplayName))
            {
                principal.DisplayName = principal.Username;
            }

            return principal;
        }

        public string[] ExternalGroupIds { get; private set; }

        /// <summary>
        /// Is the user within the specified team
        /// </summary>
        /// <param name="teamId">The id of the team to check</param>
        public bool IsInTeam(string teamId)
        {
            return IsInRole(teamId);
        }

        public bool IsInAnyTeam(IEnumerable<string> teamIds)
        {
            // A null list answers false instead of throwing.
            return (teamIds ?? new string[0]).Any(IsInRole);
        }

        /// <summary>
        /// The list of team ids the user is in
        /// </summary>
        /// <returns>A list of team ids</returns>
        public IList<string> GetTeams()
        {
            return Roles.ToList();
        }

        public bool IsInRole(string role)
        {
            // Exact match against the stored team ids using the default string comparison, so case
            // differences count as a miss.
            return Roles.Contains(role);
        }

        public bool IsOctopusAdministrator()
        {
            // Administrator status means holding AdministerSystem with no document ids attached.
            return IsAuthorizedFor(Permission.AdministerSystem);
        }

        public void VerifyIsOctopusAdministrator()
        {
            if (IsOctopusAdministrator() == false)
                throw new OctopusSecurityException(string.Format("The user '{0}' must be a member of the Octopus Administrators group to perform this action.", Username));
        }

        /// <summary>
        /// Can the user perform the action
        /// </summary>
        /// <param name="permission">The permission required to do the thing</param>
        /// <param name="documentIds">An optional list of document ids to perform the action against</param>
        public AuthorizationResult CheckAuthorizedFor(Permission permission, params string[] documentIds)
        {
            // The decision rests entirely on the permission set captured at creation, given this
            // user's id, external group ids and the filtered document ids.
            return PermissionSet.CheckAuthorized(permission, Id, ExternalGroupIds, CreateAuthorizationRequest(documentIds));
        }

        private static AuthorizationRequest CreateAuthorizationRequest(string[] documentIds)
        {
            // Null and whitespace ids are dropped; for example ("Environments-1", "", null)
            // becomes a request for "Environments-1" alone.
            return new AuthorizationRequest(documentIds.Where(id => !string.IsNullOrWhiteSpace(id)));
        }

        public bool IsAuthorizedFor(Permission permission, params string[] documentIds)
        {
            return CheckAuthorizedFor(permission, documentIds).IsAuthorized;
        }

        /// <summary>
        /// Suggests teams on whose might grant the given permission on the given documents. 
        /// This helps with creating error messages that guide users through finding a solution to permission problems.
        /// </summary>
        /// <param name="permission"></param>
        /// <param name="documentIds"></param>
        /// <remarks>
        /// This method doesn't take into account scoped user roles or the user's membership in those roles.
        /// </remarks>
        public ReferenceCollection SuggestTeams(Permission permission, params string[] documentIds)
        {
            return PermissionSet.SuggestTeams(permission, CreateAuthorizationRequest(documentIds));
        }

        public IList<RestrictedGrant> GetRestrictions(Permission permission)
        {
            return PermissionSet.GetRestrictions(permission, Id, ExternalGroupIds);
        }

        /// <summary>
        /// Never returns normally: it always throws, attaching helpText, which may be null, to the
        /// exception.
        /// </summary>
        public void NotAllowed(Permission permission, string helpText = null)
        {
            throw new OctopusSecurityException("You do not have permission to perform this action. Please contact your Octopus administrator. Missing permission: " + permission)
            {
                HelpText = helpText
            };
        }

        public void VerifyAuthorizedFor(Permission permission, params string[] documentIds)
        {
            var authorized = CheckAuthorizedFor(permission, documentIds);
            if (!authorized.IsAuthorized)
            {
                // The log lists every id as passed, including blank ones that the check itself
                // ignored.
                log.VerboseFormat("Denying user {0} permission {1} for {2}: {3}", Id, permission, string.Join(", ", documentIds), authorized.HelpText);
                NotAllowed(permission, authorized.HelpText);
            }
        }

        public static bool IsEstablished
        {
            get
            {
                // True only when the thread principal is an OctopusPrincipal; any other principal
                // type counts as not established.
                return Thread.CurrentPrincipal as OctopusPrincipal != null;
            }
        }

        public static OctopusPrincipal Current
        {
            get
            {
                var principal = Thread.CurrentPrincipal as OctopusPrincipal;
                // Throws instead of returning null, so callers can use Current directly without a
                // null check.
                if (principal == null)
                    throw new System.Security.SecurityException("An Octopus security context has not been established");
                return principal;
            }
        }

        public System.Security.Principal.IIdentity Identity
        {
            get { return this; }
        }

        public string Name
        {
            get { return this.DisplayName; }
        }

        public string AuthenticationType
        {
            get { return "Octopus"; }
        }

        public bool IsAuthenticated
        {
            // Depends only on a non-blank Id; IsActive plays no part here.
            get { return !string.IsNullOrWhiteSpace(this.Id); }
        }

        string IUserIdentity.UserName
        {
            get { return this.Username; }
        }

        IEnumerable<string> IUserIdentity.Claims
        {
            // Nancy sees the team ids as the user's claims.
            get { return this.Roles; }
        }
    }
}
