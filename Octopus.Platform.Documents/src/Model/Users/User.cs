/*
 * Document models for users, teams, user roles, API keys and invitations. A team ties member user
 * ids to user role ids and to the projects and environments it covers. A user role lists the
 * permissions it grants. Documents with no Name property map IDocument.Name to another field.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;
using Raven.Client.UniqueConstraints;

namespace Octopus.Platform.Documents.Model.Users
{
    public class User : IDocument
    {
        public string Id { get; protected set; }

        /// <summary>
        /// The RavenDB unique constraints attribute rejects a second user whose Username matches
        /// this one ignoring case, and reports the message with the name in place of {0}.
        /// </summary>
        [UniqueConstraint(CaseInsensitive = true)]
        [UniqueConstraintMessage("A user named '{0}' already exists.")]
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public bool IsActive { get; set; }
        public Guid IdentificationToken { get; set; }
        public string PasswordHashed { get; set; }

        /// <summary>
        /// Keeps the password as a salted PBKDF2 hash: "iterations$salt$hash", both in base64.
        /// </summary>
        public void SetPassword(string password)
        {
            // Each call makes a fresh 16-byte random salt, so the same password gives a different
            // string every time. Checking a password must therefore read the iteration count and
            // salt back out of PasswordHashed. The 32-byte result comes from Rfc2898DeriveBytes at
            // 10000 iterations.
            const int iterations = 10000;
            var salt = new byte[16];
            RandomNumberGenerator.Create().GetBytes(salt);
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
                PasswordHashed = iterations + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(pbkdf2.GetBytes(32));
        }

        string IDocument.Name { get { return Username; } }
    }

    public class Team : IDocument
    {
        /// <summary>
        /// All four id collections start empty and have private setters, so their contents are
        /// edited in place.
        /// </summary>
        public Team()
        {
            MemberUserIds = new ReferenceCollection();
            UserRoleIds = new ReferenceCollection();
            ProjectIds = new ReferenceCollection();
            EnvironmentIds = new ReferenceCollection();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public ReferenceCollection MemberUserIds { get; private set; }
        public ReferenceCollection UserRoleIds { get; private set; }
        public ReferenceCollection ProjectIds { get; private set; }
        public ReferenceCollection EnvironmentIds { get; private set; }
    }

    public class ApiKey : IDocument
    {
        public string Id { get; protected set; }
        public string UserId { get; set; }
        public string Purpose { get; set; }
        public string ApiKeyHashed { get; set; }
        public DateTimeOffset Created { get; set; }

        /// <summary>
        /// An API key's display name is its Purpose text.
        /// </summary>
        string IDocument.Name { get { return Purpose; } }
    }

    public class UserRole : IDocument
    {
        public UserRole()
        {
            GrantedPermissions = new List<Permission>();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public List<Permission> GrantedPermissions { get; private set; }
    }

    public class Invitation : IDocument
    {
        public string Id { get; protected set; }
        public string InvitationCode { get; set; }

        string IDocument.Name { get { return InvitationCode; } }
    }
}

namespace Octopus.Platform.Documents.Model.Users
{
    /// <summary>
    /// A group of the directory that teams can name as members.
    /// </summary>
    public class ExternalSecurityGroup
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
