/*
 * An enum of two storage modes: Embedded, which is the default value zero, and External.
 */
namespace Octopus.Platform.Deployment.Configuration
{
    public enum StorageMode
    {
        Embedded,
        External
    }
}
