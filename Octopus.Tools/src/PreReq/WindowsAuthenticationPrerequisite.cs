/*
 * Reuses the Windows-feature check with one required feature, IIS-WindowsAuthentication, under a
 * Windows Authentication status message.
 */
namespace Octopus.Tools.PreReq
{
    public class WindowsAuthenticationPrerequisite : WindowsFeaturesPrerequisite
    {
        public WindowsAuthenticationPrerequisite()
            : base(new[] { "IIS-WindowsAuthentication" })
        {
        }

        public override string StatusMessage
        {
            get { return "Checking that the Windows Authentication feature is enabled..."; }
        }
    }
}
