namespace Octopus.Platform.Deployment.Server
{
    /// <summary>
    /// A registry of the deployment actions defined in the system
    /// </summary>
    public interface IDeploymentActionRegistry
    {
        IDeploymentActionDefinition GetDefinition(string actionType);
    }

}
