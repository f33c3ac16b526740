/*
 * Declares an enum with two authentication choices: username and password, or domain.
 */
namespace Octopus.Platform.Deployment.Configuration
{
    public enum AuthenticationMode
    {
        UsernamePassword,
        Domain
    }
}
