/*
 * Resolves a request to a principal from an API key, taken from the header or the apikey query
 * value, or else to the guest user when guest login is on. Principals are built from the user,
 * their team ids and a permission set over the teams and roles. They are looked up through the
 * principal cache, keyed by the key's hash or by the guest id. Keys are stored only as base64
 * SHA-256 hashes, so a presented key is hashed and the stored match is queried.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nancy;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Documents.Security;
using Octopus.Platform.Web.Security;
using Raven.Client;

namespace Octopus.Server.Web
{
    /// <summary>
    /// Finds the user a request runs as: the owner of the API key it carries, or the guest user
    /// where guest login is enabled; with their teams and the permissions those teams grant.
    /// </summary>
    public class Authenticator
    {
        public const string ApiKeyHeader = "X-Octopus-ApiKey";
        public const string GuestUserId = "users-guest";

        readonly IDocumentSession session;
        readonly PrincipalCache cache;
        readonly bool guestLoginEnabled;

        public Authenticator(IDocumentSession session, PrincipalCache cache, bool guestLoginEnabled)
        {
            this.session = session;
            this.cache = cache;
            this.guestLoginEnabled = guestLoginEnabled;
        }

        public OctopusPrincipal Authenticate(Request request)
        {
            // The query value is used only when the header is absent; a header present but blank
            // is not replaced and counts as no key.
            var apiKey = request.Headers[ApiKeyHeader].FirstOrDefault() ?? (string)request.Query["apikey"];
            if (!string.IsNullOrWhiteSpace(apiKey))
                return cache.GetOrAdd(Hash(apiKey), FromApiKey);

            // No key and guest login off give null: the request runs with no user.
            return guestLoginEnabled ? cache.GetOrAdd(GuestUserId, id => CreatePrincipal(session.Load<User>(id), "Guest")) : null;
        }

        OctopusPrincipal FromApiKey(string hashedKey)
        {
            // Waits up to 30 seconds for the index to include keys stored before now, so a key
            // created just before can authenticate.
            var key = session.Query<ApiKey>().Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30)))
                .FirstOrDefault(k => k.ApiKeyHashed == hashedKey);
            return key == null ? null : CreatePrincipal(session.Load<User>(key.UserId), "API key");
        }

        OctopusPrincipal CreatePrincipal(User user, string establishedWith)
        {
            // A missing or inactive user gives null, so a deactivated user's keys authenticate no
            // one.
            if (user == null || !user.IsActive) return null;

            // ToList runs the query before SelectMany, so the team id lists are flattened in
            // memory.
            var teamIds = session.Query<UserByTeamIndex.Result, UserByTeamIndex>()
                .Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30)))
                .Where(r => r.UserId == user.Id).ToList().SelectMany(r => r.TeamIds).ToList();
            // The set gets every team and role the indexes return, up to 1024 of each, not only
            // this user's.
            var permissions = new PermissionSet(
                session.Query<Team, TeamsIndex>().Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30))).Take(1024).ToList(),
                session.Query<UserRole, UserRolesIndex>().Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromSeconds(30))).Take(1024).ToList());
            return OctopusPrincipal.CreateFrom(user, teamIds, null, permissions, establishedWith);
        }

        /// <summary>
        /// Makes an API key for the user: the key is given back once, and only its hash is kept.
        /// </summary>
        public static string CreateApiKey(IDocumentSession session, string userId, string purpose)
        {
            // The 20 random bytes become 40 upper-case hex digits after "API-", so a key is 44
            // characters; bytes 0A 1B begin it as API-0A1B.
            var bytes = new byte[20];
            RandomNumberGenerator.Create().GetBytes(bytes);
            var key = "API-" + BitConverter.ToString(bytes).Replace("-", "");
            // The session is not saved here, so the caller's SaveChanges is what persists the key.
            session.Store(new ApiKey { UserId = userId, Purpose = purpose, Created = DateTimeOffset.UtcNow, ApiKeyHashed = Hash(key) });
            return key;
        }

        static string Hash(string apiKey)
        {
            // SHA-256 of the key's UTF-8 bytes, base64 encoded to 44 characters; Authenticate
            // hashes presented keys the same way, so the stored value matches.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(apiKey)));
        }
    }
}
