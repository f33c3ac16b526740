using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Platform.Model
{
    /// <summary>
    /// The fields a variable can be scoped by, from the least specific to the most specific.
    /// </summary>
    public enum ScopeField
    {
        IsUserVariable,
        Project,
        Environment,
        Step,
        OptionalAction,
        TargetRole,
        Role,
        MachineRole,
        ApplicableMachineRole,
        Action,
        Machine,
        Private
    }

    public class ScopeValue : ReferenceCollection
    {
        public ScopeValue()
        {
        }

        public ScopeValue(string value)
            : base(value)
        {
        }

        public ScopeValue(IEnumerable<string> values)
            : base(values)
        {
        }
    }

    /// <summary>
    /// The values a variable is scoped to, per field. A scope applies to a scenario when every
    /// restricting field names a value that the scenario has for it; a role is matched against the
    /// machine's roles, a target role against the roles the action applies to. The marker fields
    /// (user variable, private) restrict nothing and only raise the rank.
    /// </summary>
    public class ScopeSpecification : Dictionary<ScopeField, ScopeValue>
    {
        static readonly ScopeField[] Markers = { ScopeField.IsUserVariable, ScopeField.Private };

        public bool IsApplicableTo(IDictionary<ScopeField, ScopeValue> scenario)
        {
            foreach (var scope in this.Where(s => !Markers.Contains(s.Key)))
            {
                ScopeValue scenarioValue;
                if (!scenario.TryGetValue(ScenarioField(scope.Key), out scenarioValue) || !scope.Value.Overlaps(scenarioValue))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when the scenario names a value for one of this scope's fields that the scope does not hold.
        /// </summary>
        public bool IsExcludedBy(IDictionary<ScopeField, ScopeValue> appliedScenario)
        {
            return appliedScenario.Any(applied => ContainsKey(applied.Key) && !this[applied.Key].Overlaps(applied.Value));
        }

        public int Rank()
        {
            return Keys.Sum(field => 1 << (int)field);
        }

        public ScopeSpecification Clone()
        {
            var clone = new ScopeSpecification();
            foreach (var scope in this)
                clone.Add(scope.Key, new ScopeValue(scope.Value));
            return clone;
        }

        public override string ToString()
        {
            return Count == 0 ? "all" : string.Join("; ", this.Select(s => s.Key + ": " + s.Value));
        }

        static ScopeField ScenarioField(ScopeField field)
        {
            switch (field)
            {
                case ScopeField.Role: return ScopeField.MachineRole;
                case ScopeField.TargetRole: return ScopeField.ApplicableMachineRole;
                default: return field;
            }
        }
    }
}
