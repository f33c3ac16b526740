/*
 * Extends VariableDictionary with a lookup of the machines in several roles at once, built on the
 * single-role lookup GetMachinesInRole.
 */
using System.Collections.Generic;
using Octopus.Platform.Model;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Deployment.Server.Manifest
{
    public static partial class VariableDictionaryExtensions
    {
        /// <summary>
        /// The machines in any of the roles.
        /// </summary>
        public static ReferenceCollection GetMachinesInRoles(this VariableDictionary variableDictionary, IEnumerable<string> roles)
        {
            // Starts empty, so an empty roles sequence gives an empty collection; each role's
            // machines are merged in with UnionWith.
            var machines = new ReferenceCollection();
            foreach (var role in roles)
                machines.UnionWith(variableDictionary.GetMachinesInRole(role));
            return machines;
        }
    }
}
