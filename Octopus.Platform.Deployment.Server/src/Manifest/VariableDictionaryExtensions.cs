/*
 * Reads and writes the per-role machine lists kept in variable dictionaries, and works out which
 * machines a step targets.
 */
using System;
using System.Linq;
using Octopus.Platform.Model;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Deployment.Server.Manifest
{
    public static partial class VariableDictionaryExtensions
    {
        public static ReferenceCollection GetMachinesInRole(this VariableDictionary variableDictionary, string role)
        {
            // The variable name is built from the role, so each role keeps its own list.
            var envVariable = SpecialVariables.Environment.MachinesInRole(role);
            return variableDictionary.GetStrings(envVariable);
        }

        public static void SetMachinesInRole(this VariableDictionary variableDictionary, string role, ReferenceCollection machines)
        {
            var envVariable = SpecialVariables.Environment.MachinesInRole(role);
            variableDictionary.SetStrings(envVariable, machines);
        }

        public static ReferenceCollection GetMachinesInActionTargetRoles(this VariableDictionary stepVariables)
        {
            var targetRoles = stepVariables.GetStrings(SpecialVariables.Action.TargetRoles);
            var allMachines = GetMachinesInRoles(stepVariables, targetRoles);

            var deploymentTargets = stepVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            // A non-empty list of specific deployment machines narrows the role machines to that
            // list. For example, role machines {A,B,C} and specific machines {B,D} give {B}. An
            // empty list keeps all role machines.
            if (deploymentTargets.Any())
                allMachines.IntersectWith(deploymentTargets);

            return allMachines;
        }
    }
}
