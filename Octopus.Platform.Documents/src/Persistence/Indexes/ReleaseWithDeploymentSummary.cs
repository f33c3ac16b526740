/*
 * Plain data holder with no logic: a release's ids, assembly time and version alongside a
 * deployment flag and two string arrays. Whoever builds it sets every value, and the arrays stay
 * null until assigned.
 */
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    using System;

    public class ReleaseWithDeploymentSummary
    {
        public string ReleaseId { get; set; }
        public string ProjectId { get; set; }
        public DateTimeOffset Assembled { get; set; }
        public string Version { get; set; }
        public bool HasDeployments { get; set; }
        public string[] DeployedTo { get; set; }
        public string[] Deployments { get; set; }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
