/*
 * Groups the checks run for the server install: the Windows version check, then the PowerShell
 * check.
 */
using System.Collections.Generic;

namespace Octopus.Tools.PreReq
{
    public class OctopusServerPrerequisiteProfile : IPrerequisiteProfile
    {
        public OctopusServerPrerequisiteProfile()
        {
            // Callers see the checks in this array order.
            Prerequisites = new IPrerequisite[]
            {
                new Windows2008AndAbovePrerequisite(),
                new PowerShellPrerequisite()
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
