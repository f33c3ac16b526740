// Stand-in for the HTTP API client library: the resources the server's API answers with; each holds
// the members the server names and the same-named plain data members of its document.
using System;
using System.Collections.Generic;
using Octopus.Platform.Model;

namespace Octopus.Client.Model
{
    public class ArtifactResource : Resource
    {
        [WriteableOnCreate]
        public string Filename { get; set; }
        [WriteableOnCreate]
        public string Source { get; set; }
        [WriteableOnCreate]
        public ReferenceCollection RelatedDocumentIds { get; set; }
        public DateTimeOffset Created { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
    }

    public class ActionTemplateResource : Resource
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Version { get; set; }
        public string ActionType { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> SensitiveProperties { get; } = new Dictionary<string, string>();
        public List<ActionTemplateParameterResource> Parameters { get; } = new List<ActionTemplateParameterResource>();
    }

    public class ApiKeyResource : Resource
    {
        public string UserId { get; set; }
        [WriteableOnCreate]
        public string Purpose { get; set; }
        public DateTimeOffset Created { get; set; }
    }

    public class TeamResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable]
        public ReferenceCollection MemberUserIds { get; set; }
        [Writeable]
        public ReferenceCollection UserRoleIds { get; set; }
        [Writeable]
        public ReferenceCollection ProjectIds { get; set; }
        [Writeable]
        public ReferenceCollection EnvironmentIds { get; set; }
    }

    public class ExternalSecurityGroupResource : Resource
    {
    }

    public class UserRoleResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        public List<string> PermissionDescriptions { get; set; }
    }

    public class InvitationResource : Resource
    {
        public string InvitationCode { get; set; }
    }

    public class InterruptionResource : Resource
    {
        public string Title { get; set; }
        public DateTimeOffset Created { get; set; }
        public string Status { get; set; }
        public string TaskId { get; set; }
        public ReferenceCollection RelatedDocumentIds { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public ReferenceCollection ResponsibleTeamIds { get; set; }
        public string ResponsibleUserId { get; set; }
        public bool IsPending { get; set; }
        public bool HasResponsibility { get; set; }
        public bool CanTakeResponsibility { get; set; }
    }

    public class DashboardConfigurationResource : Resource
    {
        [Writeable]
        public ReferenceCollection IncludedProjectIds { get; set; }
        [Writeable]
        public ReferenceCollection IncludedEnvironmentIds { get; set; }
    }

    public class DeploymentResource : Resource
    {
        public string Name { get; set; }
        public DateTimeOffset Created { get; set; }
        public string ProjectId { get; set; }
        [WriteableOnCreate]
        public string EnvironmentId { get; set; }
        [WriteableOnCreate]
        public string ReleaseId { get; set; }
        public string TaskId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string ManifestVariableSetId { get; set; }
        [WriteableOnCreate]
        public bool ForcePackageRedeployment { get; set; }
        [WriteableOnCreate]
        public bool UseGuidedFailure { get; set; }
        [WriteableOnCreate]
        public ReferenceCollection SpecificMachineIds { get; set; }
    }

    public class EnvironmentResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable]
        public string Description { get; set; }
        [Writeable]
        public int SortOrder { get; set; }
    }

    public class EventResource : Resource
    {
        public ReferenceCollection RelatedDocumentIds { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public string Category { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
        public DateTimeOffset Occurred { get; set; }
        public string Message { get; set; }
        public string Comments { get; set; }
        public string Details { get; set; }
        public string IdentityEstablishedWith { get; set; }
        public string MessageHtml { get; set; }
    }

    public class CertificateResource : Resource
    {
        public string Thumbprint { get; set; }
        public string Name { get; set; }
    }

    public class FeedResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable][Trim]
        public string FeedUri { get; set; }
        [Writeable]
        public string Username { get; set; }
    }

    public class MachineResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable]
        public bool IsDisabled { get; set; }
        [WriteableOnCreate][Squid][Trim]
        public string Squid { get; set; }
        [Writeable][Trim]
        public string Thumbprint { get; set; }
        [Writeable]
        public string Uri { get; set; }
        [Writeable]
        public string CommunicationStyle { get; set; }
        [Writeable]
        public ReferenceCollection EnvironmentIds { get; set; }
        [Writeable]
        public ReferenceCollection Roles { get; set; }
        public bool? NeedsUpgrading { get; set; }
        public string StatusSummary { get; set; }
        public MachineModelStatus Status { get; set; }
    }

    public class ProjectResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        public string Slug { get; set; }
        [Writeable]
        public string Description { get; set; }
        [Writeable]
        public string ProjectGroupId { get; set; }
        [Writeable]
        public string LifecycleId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string VariableSetId { get; set; }
        [Writeable]
        public ReferenceCollection IncludedLibraryVariableSetIds { get; set; }
        [Writeable]
        public bool DefaultToSkipIfAlreadyInstalled { get; set; }
        [Writeable]
        public bool AutoCreateRelease { get; set; }
        public VersioningStrategyResource VersioningStrategy { get; set; }
        public ReleaseCreationStrategyResource ReleaseCreationStrategy { get; set; }
    }

    public class LibraryVariableSetResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        public string VariableSetId { get; set; }
    }

    public class ProjectGroupResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable]
        public string Description { get; set; }
        [Writeable]
        public ReferenceCollection EnvironmentIds { get; set; }
    }

    public class ReleaseResource : Resource
    {
        [WriteableOnCreate][Trim]
        public string Version { get; set; }
        [Writeable]
        public string ReleaseNotes { get; set; }
        public DateTimeOffset Assembled { get; set; }
        [WriteableOnCreate]
        public string ProjectId { get; set; }
        public string VersionByProject { get; set; }
        public string ProjectVariableSetSnapshotId { get; set; }
        public string ProjectDeploymentProcessSnapshotId { get; set; }
        public List<SelectedPackage> SelectedPackages { get; set; }
        public List<string> LibraryVariableSetSnapshotIds { get; set; }
    }

    public class DefectResource : Resource
    {
        public string Description { get; set; }
        public string Status { get; set; }
    }

    public class LifecycleResource : Resource
    {
        [Writeable][Trim]
        public string Name { get; set; }
        [Writeable]
        public string Description { get; set; }
        [Writeable]
        public RetentionPeriod ReleaseRetentionPolicy { get; set; }
        [Writeable]
        public RetentionPeriod TentacleRetentionPolicy { get; set; }
        public List<PhaseResource> Phases { get; } = new List<PhaseResource>();
    }

    public class SmtpConfigurationResource : Resource
    {
        [Writeable]
        public string SendEmailFrom { get; set; }
        [Writeable][Trim]
        public string SmtpHost { get; set; }
        [Writeable]
        public int SmtpPort { get; set; }
        [Writeable]
        public string SmtpLogin { get; set; }
        [Writeable]
        public bool EnableSsl { get; set; }
    }

    public class MaintenanceConfigurationResource : Resource
    {
        public bool IsInMaintenanceMode { get; set; }
    }

    public class BuiltInRepositoryConfigurationResource : Resource
    {
        public TimeSpan? DeleteUnreleasedPackagesAfter { get; set; }
        public int? DeleteUnreleasedPackagesAfterDays { get; set; }
    }

    public class BackupConfigurationResource : Resource
    {
        [Writeable]
        public string BackupToDirectory { get; set; }
        public bool IsMasterKeyBackedUp { get; set; }
        public bool BackupAutomatically { get; set; }
        public TimeSpan? BackupEvery { get; set; }
        public TimeSpan? StartingFrom { get; set; }
        public DateTimeOffset? NextDue { get; set; }
        [Writeable]
        public RetentionPeriod Retention { get; set; }
    }

    public class TaskResource : Resource
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTimeOffset QueueTime { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? CompletedTime { get; set; }
        public DateTimeOffset? LastUpdatedTime { get; set; }
        public string ConcurrencyTag { get; set; }
        public TaskState State { get; set; }
        public string ErrorMessage { get; set; }
        public string EnvironmentId { get; set; }
        public string ProjectId { get; set; }
        public Dictionary<string, object> Arguments { get; set; }
        public bool HasBeenPickedUpByProcessor { get; set; }
        public string Completed { get; set; }
        public string Duration { get; set; }
    }

    public class UserResource : Resource
    {
        [WriteableOnCreate][Trim]
        public string Username { get; set; }
        [Writeable][Trim]
        public string DisplayName { get; set; }
        [Writeable][Trim]
        public string EmailAddress { get; set; }
        [Writeable]
        public bool IsActive { get; set; }
        public Guid IdentificationToken { get; set; }
        public bool IsRequestor { get; set; }
    }

    public class DeploymentProcessResource : Resource
    {
        public string ProjectId { get; set; }
        public bool ModifiedSinceLastSnapshot { get; set; }
        public int LastSnapshotNumber { get; set; }
        public string LastSnapshotId { get; set; }
        public bool IsFrozen { get; set; }
        public int Version { get; set; }
        public List<DeploymentStepResource> Steps { get; } = new List<DeploymentStepResource>();
    }

    public class VariableSetResource : Resource
    {
        public string OwnerId { get; set; }
        public bool ModifiedSinceLastSnapshot { get; set; }
        public int LastSnapshotNumber { get; set; }
        public int Version { get; set; }
        public string LastSnapshotId { get; set; }
        public bool IsFrozen { get; set; }
        public VariableScopeValues ScopeValues { get; set; }
        public List<VariableResource> Variables { get; } = new List<VariableResource>();
    }

    public class ActionTemplateParameterResource
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public string DefaultValue { get; set; }
        public Dictionary<string, string> DisplaySettings { get; set; }
    }

    public class VariableResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsSensitive { get; set; }
        public bool IsEditable { get; set; }
        public ScopeSpecification Scope { get; set; }
        public VariablePromptOptions Prompt { get; set; }
    }

    public class VariableScopeValues
    {
        public List<ReferenceDataItem> Actions { get; set; }
        public List<ReferenceDataItem> Environments { get; set; }
        public List<ReferenceDataItem> Machines { get; set; }
        public List<ReferenceDataItem> Roles { get; set; }
    }

    public class SelectedPackage
    {
        public string StepName { get; set; }
        public string Version { get; set; }
    }

    public class VersioningStrategyResource
    {
        public string DonorPackageStepId { get; set; }
        public string Template { get; set; }
    }

    public class ReleaseCreationStrategyResource
    {
        public string ReleaseCreationPackageStepId { get; set; }
    }

    public class PhaseResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ReferenceCollection AutomaticDeploymentTargets { get; set; }
        public ReferenceCollection OptionalDeploymentTargets { get; set; }
        public int MinimumEnvironmentsBeforePromotion { get; set; }
        public RetentionPeriod ReleaseRetentionPolicy { get; set; }
        public RetentionPeriod TentacleRetentionPolicy { get; set; }
    }

    public class DeploymentStepResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DeploymentStepCondition Condition { get; set; }
        public DeploymentStepStartTrigger StartTrigger { get; set; }
        public bool RequiresPackagesToBeAcquired { get; set; }
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> SensitiveProperties { get; } = new Dictionary<string, string>();
        public List<DeploymentActionResource> Actions { get; } = new List<DeploymentActionResource>();
    }

    public class DeploymentActionResource
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ActionType { get; set; }
        public ReferenceCollection Environments { get; } = new ReferenceCollection();
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> SensitiveProperties { get; } = new Dictionary<string, string>();
    }
}
