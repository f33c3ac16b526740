/*
 * Exercises the persistence layer against in-memory embedded stores made by Stores.NewInMemory. It
 * covers session load helpers, paged and streamed reads over an index, deletion rules for document
 * relationships, the queued delete task, unique constraints and nested storage batches. Each test
 * builds its own store and seeds it with the Save extension, which stores everything in one
 * session and commits once. It then opens fresh sessions, so every assertion reads what was
 * actually persisted rather than what one session cached. No state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Dashboards;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Platform.Model;
using Octopus.Platform.Model.BuiltInTasks;
using Raven.Abstractions.Exceptions;
using Raven.Client;
using Raven.Client.UniqueConstraints;
using Xunit;

namespace Octopus.Platform.Documents.Tests
{
    /// <summary>
    /// Checks the session extensions: required loads that throw, loads that substitute or drop
    /// missing ids, and the link between marking for deletion and required loads.
    /// </summary>
    public class SessionExtensionTests
    {
        [Fact]
        public void LoadRequiredRefusesMissingAndMarkedDocuments()
        {
            using (var store = Stores.NewInMemory())
            {
                var team = new Team { Name = "Ops" };
                var other = new Team { Name = "Dev" };
                // Storing the teams assigns their Id values, which every load below uses.
                store.Save(team, other);
                using (var session = store.SafeOpenSession())
                {
                    Assert.Equal("Ops", session.LoadRequired<Team>(team.Id).Name);
                    Assert.Equal(2, session.LoadRequired<Team>(new[] { team.Id, other.Id }).Length);
                    // The include form is cast to the multi-loader type this LoadRequired overload
                    // takes; it must still return the single named team.
                    Assert.Equal("Ops", session.LoadRequired(team.Id, (Raven.Client.Document.MultiLoaderWithInclude<Team>)session.Include<Team>(t => t.MemberUserIds)).Name);
                    Assert.Throws<ResourceNotFoundException>(() => session.LoadRequired<Team>("teams-99"));
                    // The array form throws as soon as any id is missing, even though team.Id
                    // exists.
                    Assert.Throws<ResourceNotFoundException>(() => session.LoadRequired<Team>(new[] { team.Id, "teams-99" }));
                    // LoadOrDefault keeps the order of the ids and puts the supplied default where
                    // a document is missing: team.Id gives "Ops", and "teams-99" gives the default
                    // named "none".
                    Assert.Equal(new[] { "Ops", "none" }, session.LoadOrDefault(new Team { Name = "none" }, new[] { team.Id, "teams-99" }).Select(t => t.Name));
                    // LoadCurrent silently drops missing ids, so two ids give one result.
                    Assert.Single(session.LoadCurrent<Team>(new[] { team.Id, "teams-99" }));

                    var loaded = session.Load<Team>(other.Id);
                    loaded.Name = "Changed";
                    // The edit is only in memory: the original JSON still holds "Dev" while the
                    // current JSON holds "Changed", and nothing is saved.
                    Assert.Equal("Dev", session.Advanced.GetOriginalJson(loaded).Value<string>("Name"));
                    Assert.Equal("Changed", session.Advanced.GetCurrentJson(loaded).Value<string>("Name"));

                    // The team is only marked in this session and SaveChanges is never called, yet
                    // LoadRequired already treats it as missing.
                    session.MarkForDeletion(loaded);
                    Assert.True(session.IsMarkedForDeletion(loaded));
                    Assert.Throws<ResourceNotFoundException>(() => session.LoadRequired<Team>(other.Id));
                }
            }
        }

        /// <summary>
        /// Compares three read paths over the same index: a paged fetch, synchronous streaming and
        /// asynchronous streaming. With 1100 documents, any path that returns fewer than all of
        /// them fails its count.
        /// </summary>
        [Fact]
        public void StreamingAndPagingReadEveryDocument()
        {
            using (var store = Stores.NewInMemory())
            {
                // Bulk insert writes the documents without a session, so no session caches them
                // and the reads below must come through the index.
                using (var bulk = store.BulkInsert())
                    for (var i = 0; i < 1100; i++) bulk.Store(new DeploymentEnvironment { Name = "env" + i });

                using (var session = store.SafeOpenSession())
                {
                    Assert.Equal(1100, session.Query<DeploymentEnvironment, Octopus.Platform.Documents.Persistence.Indexes.EnvironmentsIndex>().WaitForAges().FetchAllUnsynchronized().Count);
                    // StreamAll yields an enumerable that has to be counted, whereas
                    // FetchAllUnsynchronized returns a list with a Count.
                    Assert.Equal(1100, session.Query<DeploymentEnvironment, Octopus.Platform.Documents.Persistence.Indexes.EnvironmentsIndex>().StreamAll(session).Count());
                }
                using (var session = store.SafeOpenAsyncSession())
                    Assert.Equal(1100, session.Query<DeploymentEnvironment, Octopus.Platform.Documents.Persistence.Indexes.EnvironmentsIndex>().StreamAllAsync(session).Result.Count);
            }
        }
    }

    /// <summary>
    /// Checks the table of deletion rules and runs each special action against seeded documents.
    /// </summary>
    public class DeletionRuleTests
    {
        /// <summary>
        /// Runs one rule's special case in its own session and commits it. Each call is therefore
        /// persisted before the next one starts. The argument referenced is the id being deleted,
        /// and referencing is the document that points at it.
        /// </summary>
        static void Apply(IDocumentStore store, RelationshipIdentifier relationship, string referenced, string referencing)
        {
            using (var session = store.OpenSession())
            {
                DeletionRules.GetRule(relationship).ExecuteSpecialCase(new DeletionContext(session, referenced, referencing));
                session.SaveChanges();
            }
        }

        [Fact]
        public void EachRelationshipHasItsAction()
        {
            Assert.Equal(DeletionAction.ImplicitlyDelete, DeletionRules.GetRule(RelationshipIdentifier.ReleaseToProject).DeletionAction);
            Assert.Equal(DeletionAction.SpecialAction, DeletionRules.GetRule(RelationshipIdentifier.TeamToMember).DeletionAction);
            var veto = DeletionRules.GetRule(RelationshipIdentifier.MachineToEnvironment);
            Assert.Equal(DeletionAction.VetoDeletion, veto.DeletionAction);
            // The veto formatter lists the referencing documents by name, joined with ", ", at the
            // end of its message.
            Assert.EndsWith("web01, web02", veto.Formatter(new[] { new ReferencingDocument { DocumentName = "web01" }, new ReferencingDocument { DocumentName = "web02" } }));
            // Assert.Throws matches the exact type, so an unknown relationship must raise a plain
            // Exception and not a subclass.
            Assert.Throws<Exception>(() => DeletionRules.GetRule((RelationshipIdentifier)999));
        }

        [Fact]
        public void SpecialActionsChangeTheReferencingDocuments()
        {
            using (var store = Stores.NewInMemory())
            {
                // The dashboard gets its Id up front, while the other documents get theirs when
                // they are saved.
                var dashboard = new DashboardConfiguration { Id = "dashboardconfiguration-1" };
                dashboard.IncludedEnvironmentIds.Add("environments-1");
                dashboard.IncludedEnvironmentIds.Add("environments-2");
                var team = new Team { Name = "Ops" };
                team.MemberUserIds.Add("users-1");
                var process = new DeploymentProcess();
                // The onlyHere step has a single action that targets only environments-1. The
                // shared step has one action that targets both environments and a second action
                // with no environments.
                var onlyHere = new DeploymentStep();
                onlyHere.Actions.Add(new DeploymentAction { Environments = { "environments-1" } });
                var shared = new DeploymentStep();
                shared.Actions.Add(new DeploymentAction { Environments = { "environments-1", "environments-2" } });
                shared.Actions.Add(new DeploymentAction());
                process.Steps.AddRange(new[] { onlyHere, shared });
                // Variable A is scoped only to environments-1, and B is scoped to both
                // environments.
                var variables = new VariableSet { Variables =
                {
                    new VariableDeclaration("A", "1", new ScopeSpecification { { ScopeField.Environment, new ScopeValue("environments-1") } }),
                    new VariableDeclaration("B", "2", new ScopeSpecification { { ScopeField.Environment, new ScopeValue(new[] { "environments-1", "environments-2" }) } })
                } };
                store.Save(dashboard, team, process, variables);

                // Environment rules remove environments-1, and the team rule removes users-1, from
                // the referencing documents.
                Apply(store, RelationshipIdentifier.DashboardConfigurationToEnvironment, "environments-1", dashboard.Id);
                Apply(store, RelationshipIdentifier.TeamToMember, "users-1", team.Id);
                Apply(store, RelationshipIdentifier.DeploymentProcessToEnvironment, "environments-1", process.Id);
                Apply(store, RelationshipIdentifier.VariableSetToEnvironment, "environments-1", variables.Id);

                using (var session = store.OpenSession())
                {
                    // The dashboard keeps environments-2 and drops environments-1 from its list.
                    Assert.Equal(new[] { "environments-2" }, session.Load<DashboardConfiguration>(dashboard.Id).IncludedEnvironmentIds);
                    Assert.Empty(session.Load<Team>(team.Id).MemberUserIds);
                    var changed = session.Load<DeploymentProcess>(process.Id);
                    // The onlyHere step disappears because its only action targeted only the
                    // deleted environment. The shared step survives with its original Id.
                    Assert.Equal(shared.Id, changed.Steps.Single().Id);
                    Assert.Equal(2, changed.Steps[0].Actions.Count);
                    // The shared step keeps both of its actions. The first action's environments
                    // narrow to environments-2, and the unscoped second action is left as it was.
                    Assert.Equal(new[] { "environments-2" }, changed.Steps[0].Actions[0].Environments);
                    // A is scoped only to the deleted environment and is removed; B still has
                    // environments-2 and stays.
                    Assert.Equal("B", session.Load<VariableSet>(variables.Id).Variables.Single().Name);
                }
            }
        }
    }

    /// <summary>
    /// Runs queued delete tasks end to end and checks how they clean up variable scopes.
    /// </summary>
    public class DeleteTaskTests
    {
        [Fact]
        public void DeletingAnEnvironmentAndAMachineRemovesTheVariablesScopedOnlyToThem()
        {
            using (var store = Stores.NewInMemory())
            {
                // Four variables: OnlyHere is scoped to environments-81 alone, Shared to
                // environments-81 and environments-82, OnMachine to machines-7 alone, and Unscoped
                // has no scope.
                var variables = new VariableSet { Variables =
                {
                    new VariableDeclaration("OnlyHere", "1", new ScopeSpecification { { ScopeField.Environment, new ScopeValue("environments-81") } }),
                    new VariableDeclaration("Shared", "2", new ScopeSpecification { { ScopeField.Environment, new ScopeValue(new[] { "environments-81", "environments-82" }) } }),
                    new VariableDeclaration("OnMachine", "3", new ScopeSpecification { { ScopeField.Machine, new ScopeValue("machines-7") } }),
                    new VariableDeclaration("Unscoped", "4")
                } };
                store.Save(variables);
                foreach (var id in new[] { "environments-81", "machines-7" })
                {
                    // Queued as the API's background delete queues it.
                    var task = new ServerTask(BuiltInTasks.Delete.Name, "Delete " + id, DateTimeOffset.UtcNow);
                    // The DocumentId argument tells the delete task which document to remove.
                    task.Arguments.Add(BuiltInTasks.Delete.Arguments.DocumentId, id);
                    store.Save(task);
                }

                // RunQueued returns how many tasks it ran, one for each queued delete.
                Assert.Equal(2, new DeleteTaskRunner(store).RunQueued());

                using (var session = store.OpenSession())
                    Assert.Equal(new[] { "Shared", "Unscoped" }, session.Load<VariableSet>(variables.Id).Variables.Select(v => v.Name));
            }
        }
    }

    /// <summary>
    /// Checks that unique constraints reject duplicate releases and feeds, can be used for lookups,
    /// and free their value on rename.
    /// </summary>
    public class UniqueConstraintTests
    {
        [Fact]
        public void ASecondDocumentWithAnEqualConstrainedValueIsRejected()
        {
            using (var store = Stores.NewInMemory())
            {
                // The release constraint is on VersionByProject, which combines project and
                // version ("projects-1/1.0" and "projects-2/1.0"), so equal versions in different
                // projects do not clash.
                store.Save(new Release("1.0", "projects-1"), new Release("1.0", "projects-2"), new Feed("Private", "https://a/"));

                // The same version in the same project is vetoed when the session commits.
                var release = Assert.Throws<OperationVetoedException>(() => store.Save(new Release("1.0", "projects-1")));
                Assert.Contains("A release of this project with this version already exists", release.Message);
                // Feed names compare case-insensitively, so "PRIVATE" clashes with "Private"; the
                // message quotes the rejected name.
                var feed = Assert.Throws<OperationVetoedException>(() => store.Save(new Feed("PRIVATE", "https://b/")));
                Assert.Contains("A feed named 'PRIVATE' already exists", feed.Message);

                using (var session = store.OpenSession())
                {
                    // The lookup also ignores case: "private" finds the feed stored as "Private".
                    Assert.Equal("https://a/", session.LoadByUniqueConstraint<Feed>(f => f.Name, "private").FeedUri);
                    Assert.Equal("projects-2", session.LoadByUniqueConstraint<Release>(r => r.VersionByProject, "projects-2/1.0").ProjectId);
                    // Renaming and saving releases the old constraint value, so the new feed named
                    // "Private" is accepted without an exception.
                    var renamed = session.LoadByUniqueConstraint<Feed>(f => f.Name, "Private");
                    renamed.Name = "Public";
                    session.SaveChanges();
                }
                store.Save(new Feed("Private", "https://c/"));
            }
        }
    }

    /// <summary>
    /// Checks how storage batches interact when a transaction that began earlier commits after a
    /// later write.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public void AWriteIsKeptWhenATransactionBegunBeforeANestedBatchCommitsAfterIt()
        {
            using (var store = Stores.NewInMemory())
            {
                var storage = store.DocumentDatabase.WorkContext.TransactionalStorage;
                var begun = new ManualResetEventSlim();
                var go = new ManualResetEventSlim();
                // The background batch begins, signals begun, then blocks on go, so its
                // transaction stays open across the writes that follow.
                var other = Task.Run(() => storage.Batch(actions => { begun.Set(); go.Wait(); actions.General.GetNextIdentityValue("other"); }));
                // Waiting here ensures the background transaction has started before the outer
                // batch and the save.
                begun.Wait();
                // As the task that touches documents with missing references runs its check.
                storage.Batch(actions =>
                {
                    using (storage.DisableBatchNesting())
                        storage.Batch(fresh => fresh.Documents.DocumentMetadataByKey("projects-1", null));
                    // The outer batch does its own write after the inner batch returns.
                    actions.General.GetNextIdentityValue("outer");
                });
                var team = new Team { Name = "Ops" };
                // The team is saved while the background transaction is still open; go then lets
                // that transaction commit after the save.
                store.Save(team);
                go.Set();
                other.Wait();

                using (var session = store.OpenSession())
                    Assert.NotNull(session.Load<Team>(team.Id));
            }
        }
    }
}
