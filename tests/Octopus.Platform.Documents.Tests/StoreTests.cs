/*
 * Checks every concrete index type found in the assembly of IndexInitializer against an in-memory
 * store. Each index must be registered under its name and must answer a query over a small seeded
 * data set with the expected result. The Query helper opens its own session and asks for non-stale
 * results, waiting up to 30 seconds, so assertions read indexed data and not a partial result.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Raven.Client;
using Raven.Client.Indexes;
using Raven.Client.Linq;
using Xunit;

namespace Octopus.Platform.Documents.Tests
{
    public class IndexTests
    {
        /// <summary>
        /// The results of an index; those of a map over other documents are projected from its stored fields.
        /// </summary>
        static T[] Query<T, TIndex>(IDocumentStore store, bool project = false) where TIndex : AbstractIndexCreationTask, new()
        {
            using (var session = store.OpenSession())
            {
                var query = session.Query<T, TIndex>().Customize(c => c.WaitForNonStaleResults(TimeSpan.FromSeconds(30)));
                // With project set, results are read with AsProjection<T>, which reads stored
                // index fields instead of loading documents.
                return (project ? query.AsProjection<T>() : query).ToArray();
            }
        }

        [Fact]
        public void EveryIndexIsCreatedAndAnswersWithItsResult()
        {
            using (var store = Stores.NewInMemory())
            {
                // Reflection finds every non-abstract subclass of AbstractIndexCreationTask in
                // that assembly.
                var indexTypes = typeof(IndexInitializer).Assembly.GetTypes().Where(t => typeof(AbstractIndexCreationTask).IsAssignableFrom(t) && !t.IsAbstract);
                // Only the first 100 index names are fetched, starting at 0.
                var names = store.DatabaseCommands.GetIndexNames(0, 100);
                foreach (var type in indexTypes)
                    Assert.Contains(((AbstractIndexCreationTask)Activator.CreateInstance(type)).IndexName, names);

                // The roles "Web" and "web" in different environments are expected to come back as
                // the single role "web" listing both environments. web02 is disabled, so
                // EnabledMachinesByEnvironment returns only web01.
                var web = new Machine { Name = "web01", Roles = { "Web" }, EnvironmentIds = { "environments-1" }, Squid = "SQ-1", Thumbprint = "AB" };
                var web2 = new Machine { Name = "web02", Roles = { "web" }, EnvironmentIds = { "environments-2" }, IsDisabled = true };
                var team = new Team { Name = "Ops" };
                var release = new Release("1.0", "projects-1");
                release.ReportDefect("bad", DefectStatus.Outstanding);
                store.Save(web, web2, team, release);
                // The team is saved first with no members and then again after users-1 is added,
                // so the indexes see the update. Saving the task also gives it an Id for the
                // deployment.
                team.MemberUserIds.Add("users-1");
                var task = new ServerTask { Name = "Deploy" };
                store.Save(team, task);
                var deployment = new Model.Projects.Deployment { ProjectId = "projects-1", EnvironmentId = "environments-1", ReleaseId = release.Id, TaskId = task.Id };
                store.Save(deployment, (Event)Event.Build(default(EventCategory)).AppendReference("p", "projects-1"));

                var role = Query<RolesInUse.Result, RolesInUse>(store).Single();
                Assert.Equal("web", role.Role);
                Assert.Equal(new[] { "environments-1", "environments-2" }, role.EnvironmentIds.OrderBy(e => e));
                // The team is the first one stored, so its assigned Id is "teams-1".
                Assert.Equal(new[] { "teams-1" }, Query<UserByTeamIndex.Result, UserByTeamIndex>(store).Single().TeamIds);
                Assert.Equal("bad", Query<ReleaseDefects.Result, ReleaseDefects>(store, true).Single().Defects.Single().Description);
                Assert.Equal(new[] { deployment.Id }, Query<ReleaseWithDeploymentSummary, ReleaseDeploymentsIndex>(store).Single().Deployments);
                Assert.Equal("projects-1", Query<EventsByDocument.Result, EventsByDocument>(store, true).Single().ProjectId);
                Assert.Equal("1.0", Query<ReleasesByDate.ReduceResult, ReleasesByDate>(store, true).Single().ReleaseVersion);
                Assert.Equal("web01", Query<Machine, EnabledMachinesByEnvironment>(store).Single().Name);
                // The deployment's latest state is taken from its new ServerTask, which is still
                // Queued.
                Assert.Equal(TaskState.Queued, Query<DeploymentLatestIndex.ReduceResult, DeploymentLatestIndex>(store).Single().CurrentTaskState);

                var references = Query<ReferencedDocumentsIndex.Result, ReferencedDocumentsIndex>(store, true);
                // The reference index records each relationship with the referencing document's
                // name and the ids it points to.
                Assert.Contains(references, r => r.Relationship == RelationshipIdentifier.MachineToEnvironment && r.DocumentName == "web01" && r.References.Contains("environments-1"));
                Assert.Contains(references, r => r.Relationship == RelationshipIdentifier.TeamToMember && r.References.Contains("users-1"));
                Assert.Contains(references, r => r.Relationship == RelationshipIdentifier.DeploymentToRelease && r.References.Contains(release.Id));
            }
        }
    }
}
