/*
 * Stores legacy retention policies. Each named policy holds three retention periods, for
 * undeployed releases, deployed releases and tentacle deployments, and all three default to keep
 * forever. The policy with the fixed KeepAll id reports itself read-only, compared without regard
 * to case. A separate configuration document stored under a fixed id names the default policy by
 * its id.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Platform.Model;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
#pragma warning disable 612
    [Description("Retention Policy")]
    [Obsolete("Retention policies are now defined by lifecycles")]
    public class RetentionPolicy : IDocument, ICouldBeReadOnly
    {
        /// <summary>
        /// The one id for which IsReadOnly returns true.
        /// </summary>
        public static readonly string KeepAllId = "RetentionPolicies-KeepAll";

        public RetentionPolicy()
        {
            UndeployedReleases = RetentionPeriod.KeepForever();
            DeployedReleases = RetentionPeriod.KeepForever();
            TentacleDeployments = RetentionPeriod.KeepForever();
        }

        public string Id { get; set; }

        /// <summary>
        /// No two stored policies may share a name.
        /// </summary>
        [UniqueConstraint]
        public string Name { get; set; }

        public RetentionPeriod UndeployedReleases { get; set; }

        public RetentionPeriod DeployedReleases { get; set; }

        public RetentionPeriod TentacleDeployments { get; set; }

        /// <summary>
        /// Not serialized and worked out from Id, so "retentionpolicies-keepall" also counts as
        /// read-only.
        /// </summary>
        [JsonIgnore]
        public bool IsReadOnly
        {
            get { return String.Equals(Id, KeepAllId, StringComparison.OrdinalIgnoreCase); }
        }
    }

    public class RetentionPolicyConfiguration
    {
        public string Id { get; private set; }

        /// <summary>
        /// Fixed id under which the configuration document is stored.
        /// </summary>
        public static readonly string SingleId = "RetentionPolicyConfiguration-Single";

        public string DefaultRetentionPolicyId { get; set; }
    }
#pragma warning restore 612
}
