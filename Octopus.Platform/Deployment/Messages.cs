// The deployment message, logger and package types that the action definitions name; the server's
// callers hand the definitions in, so nothing here is run by this program.
namespace Octopus.Platform.Deployment.Logging
{
    public class LoggerReference
    {
        public string LoggerActorId { get; set; }
        public string CorrelationId { get; set; }
    }
}

namespace Octopus.Platform.Deployment.Packages
{
    public class PackageMetadata
    {
        public string PackageId { get; set; }
        public string Version { get; set; }
    }
}

namespace Octopus.Platform.Deployment.Messages.Deploy.Steps
{
    using Octopus.Platform.Deployment.Logging;

    public class StartDeploymentActionCommand
    {
        public LoggerReference Logger { get; set; }
        public string DeploymentId { get; set; }
        public string DeploymentActionId { get; set; }
        public string MachineId { get; set; }
    }
}
