/*
 * Lists the checks for the agent install, which is only the PowerShell check.
 */
using System.Collections.Generic;

namespace Octopus.Tools.PreReq
{
    public class TentaclePrerequisiteProfile : IPrerequisiteProfile
    {
        public TentaclePrerequisiteProfile()
        {
            // The array is typed from its element and converts to an IEnumerable of IPrerequisite.
            Prerequisites = new[]
            {
                new PowerShellPrerequisite()
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
