/*
 * Profile holding only the Windows Authentication feature check.
 */
using System.Collections.Generic;

namespace Octopus.Tools.PreReq
{
    public class WindowsAuthenticationPrerequisiteProfile : IPrerequisiteProfile
    {
        public WindowsAuthenticationPrerequisiteProfile()
        {
            // Built once in the constructor, and the private setter keeps callers from replacing
            // the list.
            Prerequisites = new[]
            {
                new WindowsAuthenticationPrerequisite()
            };
        }

        public IEnumerable<IPrerequisite> Prerequisites { get; private set; }
    }
}
