/*
 * Checks model rules that need no store: how a lifecycle turns environments into phases and when a
 * backup falls due. It also checks how the event builder and formatter turn text and document ids
 * into a message, related ids and HTML, and how artifact attachment keys and related references
 * are derived. Two small subclasses give DeploymentEnvironment and Artifact the ids and names the
 * tests need through their constructors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Backup;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Xunit;

namespace Octopus.Platform.Documents.Tests
{
    class TestEnvironment : DeploymentEnvironment
    {
        public TestEnvironment(string id, string name, int sortOrder)
        {
            Id = id;
            Name = name;
            SortOrder = sortOrder;
        }
    }

    class TestArtifact : Artifact
    {
        public TestArtifact(string id) : base("log.txt") { Id = id; }
    }

    public class LifecycleTests
    {
        /// <summary>
        /// Listed out of sort order on purpose; by SortOrder they run Test1, Test2, Prod, Test3.
        /// </summary>
        static readonly IList<DeploymentEnvironment> Environments = new DeploymentEnvironment[]
        {
            new TestEnvironment("environments-3", "Prod", 3),
            new TestEnvironment("environments-1", "Test1", 1),
            new TestEnvironment("environments-2", "Test2", 2),
            new TestEnvironment("environments-4", "Test3", 4)
        };

        [Fact]
        public void WithoutStoredPhasesNeighboursSharingANameWithoutDigitsShareAPhase()
        {
            var phases = new Lifecycle().BuildPhaseView(Environments);

            // Sorted, Test1 and Test2 both read "Test" without digits and are neighbours, so they
            // share a phase named "Test"; Test3 is split from them by Prod and keeps its full name
            // as its own phase.
            Assert.Equal(new[] { "Test", "Prod", "Test3" }, phases.Select(p => p.Name));
            Assert.Equal(new[] { "environments-1", "environments-2" }, phases[0].OptionalDeploymentTargets);
            // With no stored phases no environment is allowed.
            Assert.Empty(new Lifecycle().GetAllowedEnvironments());
        }

        [Fact]
        public void StoredPhasesWithoutTargetsTakeTheUnnamedEnvironmentsAndOrderTheFilter()
        {
            var lifecycle = new Lifecycle();
            lifecycle.Phases.Add(new Phase { Name = "Production" });
            lifecycle.Phases[0].AutomaticDeploymentTargets.Add("environments-3");
            lifecycle.Phases.Add(new Phase { Name = "Rest" });

            var phases = lifecycle.BuildPhaseView(Environments);

            // The view gives the targetless "Rest" phase every environment no phase names, in sort
            // order.
            Assert.Equal(new[] { "environments-1", "environments-2", "environments-4" }, phases[1].OptionalDeploymentTargets);
            // Building the view leaves the stored phase unchanged.
            Assert.Empty(lifecycle.Phases[1].OptionalDeploymentTargets);
            // Filtering puts the environments of earlier phases first: Prod from "Production",
            // then the rest.
            Assert.Equal(new[] { "environments-3", "environments-1", "environments-2", "environments-4" }, lifecycle.FilterEnvironments(Environments).Select(e => e.Id));
            // Only environments stored as phase targets are allowed, so the view's "Rest" targets
            // are not counted.
            Assert.Equal(new[] { "environments-3" }, lifecycle.GetAllowedEnvironments());
        }
    }

    public class BackupConfigurationTests
    {
        [Fact]
        public void ANewConfigurationIsDueFromMidnightEveryFourHoursUntilManualOnly()
        {
            var now = new DateTimeOffset(new DateTime(2026, 1, 5, 9, 30, 0, DateTimeKind.Local));
            var backup = new BackupConfiguration(now);

            // From 9:30 the next slot of a four-hour schedule counted from midnight (0:00, 4:00,
            // 8:00, 12:00) is 12:00.
            Assert.Equal(new DateTimeOffset(new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Local)), backup.NextDue);
            Assert.False(backup.IsOverdue(now));
            // Three hours later is 12:30, past the due time.
            Assert.True(backup.IsOverdue(now.AddHours(3)));

            backup.AutomaticBackupSchedule(now, TimeSpan.FromHours(10), TimeSpan.FromDays(1));
            // A ten-hour interval from midnight gives slots 0:00, 10:00 and 20:00, so from 9:30
            // the next is 10:00.
            Assert.Equal(new DateTimeOffset(new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Local)), backup.NextDue);

            backup.ManualBackupsOnly();
            Assert.Null(backup.NextDue);
            // With no due time, asking whether a backup is overdue throws.
            Assert.Throws<InvalidOperationException>(() => backup.IsOverdue(now));
        }
    }

    public class EventTests
    {
        [Fact]
        public void TheBuilderRelatesTheReferencesAndTheFormatterLinksThem()
        {
            Event @event = Event.Build(default(EventCategory))
                .Append("Deployed ")
                .AppendReference("<Web>", "projects-1")
                .Append(" to ")
                .AppendReference("Prod", "environments-2")
                .AlsoRelatesTo("releases-7")
                .WithComment("ok")
                .By("admin", "users-1");

            // The message is the appended text and reference text in order, unencoded.
            Assert.Equal("Deployed <Web> to Prod", @event.Message);
            // Related ids hold each reference plus the AlsoRelatesTo id; the order is not
            // asserted, hence OrderBy.
            Assert.Equal(new[] { "environments-2", "projects-1", "releases-7" }, @event.RelatedDocumentIds.OrderBy(i => i));
            // ProjectId and EnvironmentId are taken from the references whose ids start with
            // "projects-" and "environments-".
            Assert.Equal("projects-1", @event.ProjectId);
            Assert.Equal("environments-2", @event.EnvironmentId);
            Assert.Equal("users-1", @event.UserId);
            Assert.Equal("ok", @event.Comments);
            // ToHtml encodes each reference's text with the given encoder and wraps it in a link
            // to /r/ and the id, so "<Web>" becomes &lt;Web&gt;.
            Assert.Equal("Deployed <a href='/r/projects-1'>&lt;Web&gt;</a> to <a href='/r/environments-2'>Prod</a>",
                EventFormatter.ToHtml(@event, System.Net.WebUtility.HtmlEncode));
        }

        [Fact]
        public void KeysAndRelatedReferences()
        {
            var artifact = new TestArtifact("artifacts-3");
            Assert.Equal("attachments/artifacts-3/content", artifact.ContentAttachmentKey);
            // The attachment name is lowercased into the key: "Notes" gives ".../notes".
            Assert.Equal("attachments/artifacts-3/notes", AttachmentKey.For(artifact, "Notes"));
            // An artifact whose Id was never set cannot have a key.
            Assert.Throws<NotSupportedException>(() => AttachmentKey.For(new Artifact("x"), "content"));
            Assert.Throws<ArgumentException>(() => AttachmentKey.For(artifact, " "));

            artifact.RelatedDocumentIds.Add("Projects-4");
            artifact.RelatedDocumentIds.Add("tasks-1");
            RelatedDocumentReferences.Update(artifact);
            // The "Projects-" prefix is matched regardless of case, and "tasks-1" sets neither id,
            // so EnvironmentId stays null.
            Assert.Equal("Projects-4", artifact.ProjectId);
            Assert.Null(artifact.EnvironmentId);
        }
    }
}
