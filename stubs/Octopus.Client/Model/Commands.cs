// Stand-in for the HTTP API client library: the root document, the register command and the
// authentication modes.
namespace Octopus.Client.Model
{
    public class RootResource : Resource
    {
        public string Application { get; set; }
        public string Version { get; set; }
        public string ApiVersion { get; set; }
    }

    public class RegisterCommand
    {
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }
        public bool IsActive { get; set; }
    }

    public enum AuthenticationMode
    {
        UsernamePassword,
        ActiveDirectory
    }
}
