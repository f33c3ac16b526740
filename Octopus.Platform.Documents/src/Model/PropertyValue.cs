/*
 * Holds a setting value either as cleartext or as encrypted bytes, never both, and reads it back
 * through a master key encryption service. The two setters clear each other, so the last non-null
 * value assigned wins, and IsEncrypted depends on which one is present. Null properties are left
 * out of the JSON, so a stored record carries only one of the two fields. The extension method
 * gives the same reading with stricter argument checks.
 */
using System;
using Octopus.Platform.Security.MasterKey;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model
{
    public class PropertyValue
    {
        string cleartextValue;
        Octopus.Platform.Model.EncryptedBytes encryptedValue;

        /// <summary>
        /// Leaves both values null, so IsEncrypted is false and GetValue returns null until the
        /// deserializer fills one of them.
        /// </summary>
        [Obsolete("Persistence only")]
        [JsonConstructor]
        public PropertyValue()
        {
        }

        public PropertyValue(string value)
        {
            // A null argument is stored as an empty string, so the value still reads back as
            // cleartext rather than as null.
            CleartextValue = value ?? string.Empty;
        }

        public PropertyValue(Octopus.Platform.Model.EncryptedBytes encryptedValue)
        {
            EncryptedValue = encryptedValue;
        }

        [JsonIgnore]
        public bool IsEncrypted => EncryptedValue != null;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CleartextValue
        {
            get { return cleartextValue; }
            set
            {
                // Setting either CleartextValue or EncryptedValue sets the other to null,
                // because only one value should ever need storing.
                if (value != null)
                {
                    EncryptedValue = null;
                }
                // A null assignment skips the clearing above, so the other field keeps its value.
                cleartextValue = value;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Octopus.Platform.Model.EncryptedBytes EncryptedValue
        {
            get { return encryptedValue; }
            set
            {
                // Setting the other value to null is intentional; see the CleartextValue
                // setter code for more details.
                if (value != null)
                {
                    CleartextValue = null;
                }
                // A null assignment skips the clearing above, so an existing cleartext value stays
                // in place.
                encryptedValue = value;
            }
        }

        /// <summary>
        /// Gets the property value plaintext, or returns a null value when it cannot be decrypted.
        /// </summary>
        /// <returns>Returns the decrypted <see cref="string"/>, or <c>null</c> when the value cannot be read.</returns>
        public string GetValue(IMasterKeyEncryption encryption)
        {
            // If this value is encrypted, decrypt it. It may be possible for
            // this to return null if decryption fails, but this can happen 
            // under normal circumstances so it is not treated as an error
            // condition.
            if (IsEncrypted)
            {
                if (EncryptedValue == null)
                    return null;
                return encryption.ToPlaintextString(EncryptedValue);
            }

            // If not encrypted, use the plaintext value stored directly.
            return CleartextValue;
        }
    }

    public static class PropertyValueEncryptionExtensions
    {
        /// <summary>
        /// Unlike GetValue, this throws ArgumentNullException for a null encryption service even
        /// when the value is cleartext.
        /// </summary>
        public static string ToPlaintextString(this IMasterKeyEncryption encryption, PropertyValue propertyValue)
        {
            if (encryption == null)
                throw new ArgumentNullException("encryption");
            if (propertyValue == null)
                throw new ArgumentNullException("propertyValue");

            if (propertyValue.IsEncrypted)
                return encryption.ToPlaintextString(propertyValue.EncryptedValue);
            return propertyValue.CleartextValue;
        }
    }
}
