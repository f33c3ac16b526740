/*
 * A single variable: a name, one value held either in clear text or encrypted, an optional prompt,
 * and the scope it applies in. The two value properties clear each other, so at most one is set.
 * Every constructor gives the declaration its own scope object.
 */
using System;
using Octopus.Platform.Model;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Variables
{
    public class VariableDeclaration
    {
        string name;
        string cleartextValue;
        EncryptedBytes encryptedValue;
        ScopeSpecification scope;

        /// <summary>
        /// Used by the JSON deserializer; it leaves Id, Name and both values unset, with an empty
        /// Scope.
        /// </summary>
        [JsonConstructor]
        public VariableDeclaration()
            : this(null)
        {
        }

        private VariableDeclaration(ScopeSpecification scope)
        {
            // Cloning keeps later changes to the caller's scope from reaching this variable; a
            // null scope becomes an empty one.
            Scope = scope == null ? new ScopeSpecification() : scope.Clone();
        }

        public VariableDeclaration(string name, PropertyValue value, ScopeSpecification scope = null)
            : this(scope)
        {
            Name = name;
            // A null clear text value is stored as an empty string, so the new declaration holds a
            // clear text value rather than no value.
            if (value.IsEncrypted)
                EncryptedValue = value.EncryptedValue;
            else
                CleartextValue = value.CleartextValue ?? string.Empty;
            // Each declaration built with a value gets a new GUID as its Id; Duplicate keeps the
            // existing Id instead.
            Id = Guid.NewGuid().ToString();
        }

        public VariableDeclaration(string name, string value, ScopeSpecification scope = null)
            : this(scope)
        {
            Name = name;
            CleartextValue = value ?? string.Empty;
            Id = Guid.NewGuid().ToString();
        }

        public VariableDeclaration(string name, EncryptedBytes encryptedValue, ScopeSpecification scope = null)
            : this(scope)
        {
            Name = name;
            Id = Guid.NewGuid().ToString();

            EncryptedValue = encryptedValue;
        }

        public string Id { get; set; }

        public string Name
        {
            get { return name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("Name must not be null or whitespace");

                name = value;
            }
        }

        public VariablePromptOptions Prompt { get; set; }

        [JsonIgnore]
        public bool IsPrompted => Prompt != null;

        [JsonIgnore]
        public bool IsEncrypted => EncryptedValue != null;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CleartextValue
        {
            get { return cleartextValue; }
            set
            {
                // Setting a non-null clear text clears EncryptedValue, while setting null leaves
                // it alone, so the two setters can call each other without looping. Example:
                // setting EncryptedValue to x and then CleartextValue to "a" leaves only "a".
                if (value != null)
                    EncryptedValue = null;
                cleartextValue = value;
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EncryptedBytes EncryptedValue
        {
            get { return encryptedValue; }
            set
            {
                if (value != null)
                    CleartextValue = null;
                encryptedValue = value;
            }
        }

        public ScopeSpecification Scope
        {
            get { return scope; }
            set { scope = value ?? new ScopeSpecification(); }
        }

        /// <summary>
        /// The value setters run in order, and the source has at most one non-null value, so the
        /// copy ends up holding that same value. Scope and Prompt are cloned, and the Id is kept.
        /// </summary>
        public VariableDeclaration Duplicate()
        {
            return new VariableDeclaration
            {
                Id = Id,
                Name = Name,
                CleartextValue = CleartextValue,
                EncryptedValue = EncryptedValue,
                Scope = Scope.Clone(),
                Prompt = Prompt == null ? null : Prompt.Clone()
            };
        }
        
        public override string ToString()
        {
            if (IsEncrypted)
                return string.Format("{0} = ******** in {1}", Name, Scope);
            return string.Format("{0} = {1} in {2}", Name, CleartextValue, Scope);
        }

        public PropertyValue ToPropertyValue()
        {
            if (IsEncrypted)
                return new PropertyValue(EncryptedValue);
            return new PropertyValue(CleartextValue);
        }
    }
}
