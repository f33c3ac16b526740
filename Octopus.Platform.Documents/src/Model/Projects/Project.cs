/*
 * Document models for projects, project groups, deployments and library variable sets, plus a
 * snapshot link and a defect status. Each class stores the ids of related documents, not the
 * documents themselves. The classes that implement IContributeVariables add their own Id and Name
 * under their own special variable names, so several of them can fill one shared
 * VariableCollection.
 */
using System;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class Project : IDocument, IHaveSlug, IContributeVariables, IHaveVariables
    {
        /// <summary>
        /// The collection and both strategies are created here, so a new project never starts with
        /// them null. IncludedLibraryVariableSetIds has a private setter, so callers change its
        /// contents, not the instance.
        /// </summary>
        public Project()
        {
            IncludedLibraryVariableSetIds = new ReferenceCollection();
            VersioningStrategy = new VersioningStrategy();
            ReleaseCreationStrategy = new ReleaseCreationStrategy();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Description { get; set; }
        public string ProjectGroupId { get; set; }
        public string LifecycleId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string VariableSetId { get; set; }
        public ReferenceCollection IncludedLibraryVariableSetIds { get; private set; }
        public bool DefaultToSkipIfAlreadyInstalled { get; set; }
        public bool AutoCreateRelease { get; set; }
        public VersioningStrategy VersioningStrategy { get; set; }
        public ReleaseCreationStrategy ReleaseCreationStrategy { get; set; }

        /// <summary>
        /// Adds two entries, the project's Id and Name, under the project's special variable names.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Project.Id, Id);
            variables.Add(SpecialVariables.Project.Name, Name);
        }
    }

    public class ProjectGroup : IDocument, IContributeVariables
    {
        /// <summary>
        /// EnvironmentIds starts empty and cannot be replaced from outside; it can only be filled.
        /// </summary>
        public ProjectGroup()
        {
            EnvironmentIds = new ReferenceCollection();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ReferenceCollection EnvironmentIds { get; private set; }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.ProjectGroup.Id, Id);
            variables.Add(SpecialVariables.ProjectGroup.Name, Name);
        }
    }

    public class Deployment : IDocument, IContributeVariables
    {
        /// <summary>
        /// Created is stamped with the current UTC time when the object is built, and
        /// SpecificMachineIds starts empty.
        /// </summary>
        public Deployment()
        {
            Created = DateTimeOffset.UtcNow;
            SpecificMachineIds = new ReferenceCollection();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public DateTimeOffset Created { get; set; }
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }
        public string ReleaseId { get; set; }
        public string TaskId { get; set; }
        public string DeploymentProcessId { get; set; }
        public string ManifestVariableSetId { get; set; }
        public bool ForcePackageRedeployment { get; set; }
        public bool UseGuidedFailure { get; set; }
        public ReferenceCollection SpecificMachineIds { get; private set; }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Deployment.Id, Id);
            variables.Add(SpecialVariables.Deployment.Name, Name);
        }
    }

    /// <summary>
    /// Unlike Project, a library variable set adds nothing to a VariableCollection; it only points
    /// at its VariableSetId.
    /// </summary>
    public class LibraryVariableSet : IDocument, IHaveVariables
    {
        public string Id { get; protected set; }
        public string Name { get; set; }
        public string VariableSetId { get; set; }
    }

    /// <summary>
    /// The frozen variables of a library variable set that a release was created with.
    /// </summary>
    public class LibraryVariableSetSnapshot
    {
        public string LibraryVariableSetId { get; set; }
        public string VariableSetSnapshotId { get; set; }
    }

    /// <summary>
    /// Two states: Outstanding, the default value zero, and Resolved.
    /// </summary>
    public enum DefectStatus
    {
        Outstanding,
        Resolved
    }
}
