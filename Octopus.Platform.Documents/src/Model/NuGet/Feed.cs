/*
 * Stores a package feed: its unique name, its URI and optional credentials. The password is kept
 * as ciphertext made by the supplied master-key encryption and is decrypted only on request.
 * SetCredentials and GetCredentials work as a pair: a blank username means nothing is stored, and
 * the feed then uses the process's default network credentials.
 */
using System;
using System.Net;
using Octopus.Platform.Model;
using Octopus.Platform.Packages;
using Octopus.Platform.Security.MasterKey;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.NuGet
{
    public class Feed : IFeed, IDocument, IHaveCustomId
    {
        public static string BuiltInId = "feeds-builtin";

        public Feed()
        {
        }

        /// <summary>
        /// Used for deserialization; it starts Username as empty, while the parameterless
        /// constructor leaves it null.
        /// </summary>
        [JsonConstructor]
        public Feed(string name, string feedUri)
        {
            Name = name;
            FeedUri = feedUri;
            Username = string.Empty;
        }

        public string Id { get; protected set; }

        [UniqueConstraint(CaseInsensitive = true)]
        [UniqueConstraintMessage("A feed named '{0}' already exists. Please choose a different name.")]
        public string Name { get; set; }

        /// <summary>
        /// Derived from the name, e.g. Name "MyFeed" gives "feeds-myfeed".
        /// </summary>
        public string GetInitialCustomId()
        {
            return ("feeds-" + Name).ToLowerInvariant();
        }

        public string FeedUri { get; set; }

        public string Username { get; set; }

        public EncryptedBytes Password { get; set; }

        public void SetCredentials(string username, string password, IMasterKeyEncryption encryption)
        {
            // A blank or whitespace username clears both fields, so this method does not store a
            // password without a username.
            if (!string.IsNullOrWhiteSpace(username))
            {
                Username = username;
                Password = encryption.StringToCiphertext(password);
            }
            else
            {
                Username = null;
                Password = null;
            }
        }

        public ICredentials GetCredentials(IMasterKeyEncryption encryption)
        {
            return string.IsNullOrWhiteSpace(Username)
                ? CredentialCache.DefaultNetworkCredentials
                : new NetworkCredential(Username, DecryptPassword(encryption));
        }

        /// <summary>
        /// Each access builds a new instance, so changes made to one placeholder do not carry over
        /// to the next.
        /// </summary>
        public static Feed Deleted
        {
            get { return new Feed("(Deleted)", "") {Id = "feeds-null"}; }
        }

        public string DecryptPassword(IMasterKeyEncryption encryption)
        {
            // Returns null when no password is held, which is also the state after SetCredentials
            // with a blank username.
            if (Password == null)
                return null;
            return encryption.ToPlaintextString(Password);
        }
    }
}
