#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ActionTemplateUsageIndex : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Projects.DeploymentProcess>
    {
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
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
