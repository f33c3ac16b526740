using System.IO;
using System.Runtime.CompilerServices;
using Octopus.Platform.Security.MasterKey;
using Raven.Abstractions.Data;
using Raven.Abstractions.Extensions;
using Raven.Client.Connection;
using Raven.Json.Linq;

namespace Octopus.Platform.Deployment.Server.Security.MasterKey
{
    /// <summary>
    /// A set of commands for putting and retrieving artifacts that need to be encrypted.
    /// </summary>
    public static class DatabaseCommandsExtensions
    {
        /// <summary>
        /// Puts an attachment that has its contents encrypted at rest.
        /// </summary>
        /// <param name="this">The Raven client.</param>
        /// <param name="encryption">The encryption provider.</param>
        /// <param name="key">The key for the attachment.</param>
        /// <param name="data">The data for the attachment.</param>
        /// <param name="metadata">The metadata.</param>
        /// <param name="etag">The Raven ETag.</param>
        public static void PutEncryptedAttachment(this IDatabaseCommands @this, IMasterKeyEncryption encryption, string key, Stream data, RavenJObject metadata = null, Etag etag = null)
        {
            var ciphertext = encryption.ReadAsCiphertext(data);
            @this.PutAttachment(key, etag, ciphertext, metadata ?? new RavenJObject());
        }

        /// <summary>
        /// Gets an attachment that has its contents encrypted at rest.
        /// </summary>
        /// <param name="this">The Raven client.</param>
        /// <param name="encryption">The encryption provider.</param>
        /// <param name="key">The key for the attachment.</param>
        /// <returns>The attachment's contents in plaintext.</returns>
        public static Attachment GetEncryptedAttachment(this IDatabaseCommands @this, IMasterKeyEncryption encryption, string key)
        {
            var attachment = @this.GetAttachment(key);
            if (attachment == null) return null;

            var cipherData = attachment.Data;

            attachment.Data = () => encryption.ReadAsPlaintext(cipherData());
            return attachment;
        }
    }
}
