/*
 * Records one release of a project: its version, notes, assembly time, the package version chosen
 * for each deployment step, snapshot ids and an ordered history of defects. In the defect history
 * only the last entry counts: a new defect can be reported only when the last one is not
 * Outstanding, and resolving always acts on the last one. VersionByProject joins the project id
 * and version into one value that the unique-constraint store uses to reject a repeated version
 * within a project. The release also adds its number and notes to a variable collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Variables;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class Release : IContributeVariables, IDocument
    {
        /// <summary>
        /// Starts every collection empty so callers can add to them without null checks. It also
        /// stamps the assembly time in UTC, which setting Assembled can replace later.
        /// </summary>
        public Release()
        {
            Assembled = DateTimeOffset.UtcNow;
            SelectedPackages = new List<PackageStepVersion>();
            LibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();
            ReleaseDefects = new List<Defect>();
        }

        /// <summary>
        /// The JSON deserializer uses this constructor, and chaining to the parameterless one means
        /// the defect and snapshot lists also start empty.
        /// </summary>
        [JsonConstructor]
        public Release(string version, string projectId) : this()
        {
            Version = version;
            ProjectId = projectId;
            SelectedPackages = new List<PackageStepVersion>();
        }

        public string Id { get; protected set; }

        public string Version { get; set; }

        public string ReleaseNotes { get; set; }

        public DateTimeOffset Assembled { get; set; }

        public IList<Defect> ReleaseDefects { get; set; }

        /// <summary>
        /// Throws while the last defect is still Outstanding, so at most one defect is open at a
        /// time and it is always the last entry; otherwise appends a new defect.
        /// </summary>
        public void ReportDefect(string description, DefectStatus status)
        {
            if (HasUnresolvedDefect()) throw new AlreadyHasUnresolvedDefectException();
            ReleaseDefects.Add(new Defect(description, status));
        }
        
        /// <summary>
        /// Gives -1 when there are no defects; with three defects it gives 2.
        /// </summary>
        public int GetLatestDefectIndex()
        {
            return ReleaseDefects.Count - 1;
        }

        /// <summary>
        /// Does nothing when no defect exists. Resolving the same defect twice throws rather than
        /// passing silently, and earlier defects keep their status.
        /// </summary>
        public void ResolveDefect()
        {
            var latestDefect = GetLatestDefect();
            if (latestDefect == null) return;
            if (latestDefect.Status == DefectStatus.Resolved) throw new DefectAlreadyResolvedException();
            latestDefect.Status = DefectStatus.Resolved;
        }

        public Defect GetLatestDefect()
        {
            var defectIndex = GetLatestDefectIndex();
            if (defectIndex >= 0)
                return ReleaseDefects[defectIndex];

            return null;
        }

        public bool HasUnresolvedDefect()
        {
            var lastDefect = GetLatestDefect();
            return lastDefect!=null && lastDefect.Status == DefectStatus.Outstanding;
        }

        [AuditRelated]
        public string ProjectId { get; set; }

        /// <summary>
        /// Null parts become empty, so project "Projects-1" with version "1.0" gives
        /// "Projects-1/1.0", and a missing version gives "Projects-1/".
        /// </summary>
        [UniqueConstraint]
        [UniqueConstraintMessage("A release of this project with this version already exists; please rename the existing release or choose a new version.")]
        public string VersionByProject { get { return (ProjectId ?? "") + "/" + (Version ?? ""); } }

        public string ProjectVariableSetSnapshotId { get; set; }

        public string ProjectDeploymentProcessSnapshotId { get; set; }

        public List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; }

        public List<PackageStepVersion> SelectedPackages { get; private set; }

        /// <summary>
        /// Looks the package up by the action's Name with an exact, case-sensitive match, and the
        /// first match wins. Gives null when no package was chosen for that step.
        /// </summary>
        public string GetSelectedPackageVersion(DeploymentAction action)
        {
            var package = SelectedPackages.FirstOrDefault(v => v.StepName == action.Name);
            if (package == null)
                return null;

            return package.Version;
        }

        #region IContributeVariables implementation

        /// <summary>
        /// Exposes the release number and notes under the special release variable names; the notes
        /// may be null.
        /// </summary>
        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Release.Number, Version);
            variables.Add(SpecialVariables.Release.Notes, ReleaseNotes);
        }

        /// <summary>
        /// The document name is the version and is not serialized separately.
        /// </summary>
        [JsonIgnore]
        string IDocument.Name => Version;

        #endregion
    }
}
