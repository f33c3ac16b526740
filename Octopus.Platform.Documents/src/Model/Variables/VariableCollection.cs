/*
 * Resolves a list of variable declarations into one value per name for a given scope scenario.
 * Apply keeps the declarations whose scope applies to the scenario, groups them by name ignoring
 * case, and picks the highest-ranked declaration in each group. It then builds a
 * VariableDictionary, decrypting encrypted values through the supplied IMasterKeyEncryption. Slice
 * and Extend build or grow collections from Duplicate copies of each declaration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Variables
{
    public class VariableCollection : System.Collections.ObjectModel.Collection<VariableDeclaration>
    {
        /// <summary>
        /// Wraps a single field and value in a one-entry scenario and passes it to the dictionary
        /// overload.
        /// </summary>
        public VariableDictionary Apply(ScopeField field, ScopeValue value, IMasterKeyEncryption encryption)
        {
            return Apply(new Dictionary<ScopeField, ScopeValue>
            {
                {field, value}
            }, encryption);
        }

        public void Add(string name, PropertyValue value)
        {
            // Keeps the encrypted form when the property is encrypted, so the secret is stored as
            // EncryptedBytes and not as cleartext.
            if (value.IsEncrypted)
                Add(name, value.EncryptedValue);
            else
                Add(name, value.CleartextValue);
        }

        public void Add(string name, string value)
        {
            // A null value is stored as an empty string.
            Add(new VariableDeclaration(name, value ?? string.Empty, null));
        }

        public void Add(string name, EncryptedBytes value)
        {
            Add(new VariableDeclaration(name, value, null));
        }

        public VariableDictionary Apply(Dictionary<ScopeField, ScopeValue> scenario, IMasterKeyEncryption encryption)
        {
            // Find all the variables that specifcally mention a part of the scenario
            var applicable = from variable in this
                             where variable.Scope.IsApplicableTo(scenario)
                             select new
                             {
                                 variable,
                                 rank = variable.Scope.Rank()
                             };


            // If "Port" has rank 1 and "port" has rank 2, both fall into one group and only the
            // rank-2 declaration is kept. OrderByDescending is stable, so among equal ranks the
            // one earlier in the collection wins.
            var variables = applicable
                .GroupBy(a => a.variable.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => ToVariablesVariable(encryption, g.OrderByDescending(a => a.rank).First().variable));

            return new VariableDictionary(variables);
        }

        static Variable ToVariablesVariable(IMasterKeyEncryption encryption, VariableDeclaration variableDeclaration)
        {
            var variable = new Variable { Name = variableDeclaration.Name};

            // Encrypted declarations are marked sensitive, and a null encrypted value becomes an
            // empty string without calling the decryptor.
            if (variableDeclaration.IsEncrypted)
            {
                variable.IsSensitive = true;
                if (variableDeclaration.EncryptedValue == null)
                    variable.Value = string.Empty;
                else
                    variable.Value = encryption.ToPlaintextString(variableDeclaration.EncryptedValue);
            }
            else
            {
                variable.Value = variableDeclaration.CleartextValue ?? string.Empty;
            }

            return variable;
        }

        public VariableCollection Slice(ScopeSpecification appliedScenario)
        {
            var subset = new VariableCollection();
            // Only declarations whose scope is excluded by the applied scenario are left out.
            foreach (var variable in this.Where(v => !v.Scope.IsExcludedBy(appliedScenario)))
            {
                subset.Add(variable.Duplicate());
            }

            return subset;
        }

        public void Extend(VariableCollection variables)
        {
            foreach (var variable in variables)
            {
                Add(variable.Duplicate());
            }
        }
    }
}
