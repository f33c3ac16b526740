/*
 * Defines a RavenDB index listing where step templates are used. The map walks every non-frozen
 * deployment process, flattens it into its steps and their actions, and emits one Result per
 * action whose template id property is set. Each entry carries the template id and version with
 * the process, project, step and action ids and names, so template usage can be queried without
 * loading whole processes.
 */
using System.Linq;
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ActionTemplateUsageIndex : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Projects.DeploymentProcess>
    {
        /// <summary>
        /// One row per templated action, filled in by the map below.
        /// </summary>
        public class Result
        {
            public string ActionTemplateId { get; set; }
            public string DeploymentProcessId { get; set; }
            public string ActionId { get; set; }
            public string ActionName { get; set; }
            public string StepId { get; set; }
            public string StepName { get; set; }
            public string ProjectId { get; set; }
            public string Version { get; set; }
        }
    
        public ActionTemplateUsageIndex()
        {
            Map = processes => from process in processes
                               where !process.IsFrozen
                               from step in process.Steps
                               from action in step.Actions
                               where action.Properties["Octopus.Action.Template.Id"] != null
                               select new Result
                               {
                                   ActionTemplateId = action.Properties["Octopus.Action.Template.Id"].CleartextValue,
                                   Version = action.Properties["Octopus.Action.Template.Version"].CleartextValue,
                                   DeploymentProcessId = process.Id,
                                   ActionId = action.Id,
                                   ActionName = action.Name,
                                   StepId = step.Id,
                                   StepName = step.Name,
                                   ProjectId = process.ProjectId
                               };
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
