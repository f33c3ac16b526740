/*
 * Holds variables keyed by name ignoring case, with string get and set and a comma-separated list
 * form. Set replaces the whole entry, and enumeration returns the stored Variable objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Model;

namespace Octopus.Platform.Variables
{
    public class Variable
    {
        public Variable()
        {
        }

        public Variable(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsSensitive { get; set; }
    }

    /// <summary>
    /// Variables by name, without regard to case.
    /// </summary>
    public class VariableDictionary : IEnumerable<Variable>
    {
        readonly Dictionary<string, Variable> variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);

        public VariableDictionary()
        {
        }

        /// <summary>
        /// A later variable whose name differs only in case replaces an earlier one; a null name
        /// throws.
        /// </summary>
        public VariableDictionary(IEnumerable<Variable> variables)
        {
            foreach (var variable in variables)
                this.variables[variable.Name] = variable;
        }

        public string Get(string name)
        {
            Variable variable;
            return variables.TryGetValue(name, out variable) ? variable.Value : null;
        }

        public void Set(string name, string value)
        {
            // Replaces any variable of that name with a new one, so IsSensitive from an earlier
            // entry is not kept.
            variables[name] = new Variable(name, value);
        }

        /// <summary>
        /// The comma-separated values of a variable, trimmed, without empty ones.
        /// </summary>
        public ReferenceCollection GetStrings(string name)
        {
            // A missing variable gives an empty collection; " a, ,b " gives a and b.
            return new ReferenceCollection((Get(name) ?? string.Empty).Split(',').Select(v => v.Trim()).Where(v => v.Length != 0));
        }

        public void SetStrings(string name, IEnumerable<string> values)
        {
            // Values are joined without escaping, so a value containing a comma reads back from
            // GetStrings as two.
            Set(name, string.Join(",", values));
        }

        public IEnumerator<Variable> GetEnumerator()
        {
            return variables.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
