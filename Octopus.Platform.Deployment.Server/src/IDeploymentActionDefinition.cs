using System.Collections.Generic;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Steps;
using Octopus.Platform.Deployment.Packages;

namespace Octopus.Platform.Deployment.Server
{
    /// <summary>
    /// Defines a step in the deployment process and the server-side logic that
    /// initiates the deployment
    /// </summary>
    public interface IDeploymentActionDefinition
    {        
        /// <summary>
        /// The step type name
        /// </summary>
        string ActionType { get; }        

        /// <summary>
        /// Display name for the step
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Markdown description of this step
        /// </summary>
        string Description { get; }
        
        /// <summary>
        /// The machines that this step will execute on
        /// </summary>
        MachineSelection MachineSelection { get; }

        /// <summary>
        /// Returns the set of properties for this step. The Deployment Process Service will use this
        /// to return a list of build-in steps, and UI can use the default properties to initialize new steps.
        /// </summary>
        /// <example>
        /// return new Dictionary{
        ///            {"Octopus.Action.RunOnServer", "false"},
        ///            {"Octopus.Action.ActualPropertyName", "ActualPropertyValue"}
        ///        };
        /// </example>
        IDictionary<string, string> GetDefaultProperties();

        /// <summary>
        /// Validation metadata and logic whose output can be displayed in the UI and understood by 
        /// users prior to deployment. Some steps might support 'required fields', as in the step can't 
        /// run unless a required value is specified
        /// </summary>
        IDeploymentActionValidator GetValidator();

        /// <summary>
        /// Creates a command message to run this step
        /// </summary>
        StartDeploymentActionCommand CreateStartMessage(
            LoggerReference logger, 
            string deploymentId, 
            string deploymentActionId, 
            string machineId, 
            PackageMetadata package);        
    }

    public enum MachineSelection
    {
        None,
        AllInTargetRoles,
        SingleInTargetRoles,
    }
}
