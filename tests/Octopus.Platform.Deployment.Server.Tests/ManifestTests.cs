/*
 * Builds one deployment scenario in an in-memory Raven store and checks what the manifest factory,
 * DeploymentManifest, ManifestLoader, the action validator and the variable dictionary derive from
 * it. Scenario saves its documents in dependency order so later objects can copy the ids the store
 * assigns, and holds the encryption whose random key both writes and reads the sensitive values.
 * Tests read results through StoreExtensions: Named returns every declaration of a name, Value
 * demands exactly one. The store and everything saved in it belong to one Scenario and are
 * released when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Masking;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using Raven.Client;
using Raven.Client.Embedded;
using Xunit;


// Embedded stores share the compiled index cache of the test folder: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace Octopus.Platform.Deployment.Server.Tests
{
    /// <summary>
    /// A stored project with its process, environment, machines, release and deployment.
    /// </summary>
    public sealed class Scenario : IDisposable
    {
        /// <summary>
        /// Set in the constructor from a fresh random key, so ciphertext made by one scenario only
        /// decrypts through that same scenario's Encryption.
        /// </summary>
        public readonly IMasterKeyEncryption Encryption;
        /// <summary>
        /// RunInMemory keeps the embedded database off disk, so every Scenario starts with an empty
        /// store.
        /// </summary>
        public readonly IDocumentStore Store = Octopus.Server.DocumentStoreFactory.Initialize(new EmbeddableDocumentStore { RunInMemory = true });
        /// <summary>
        /// DefaultToSkipIfAlreadyInstalled here, together with ForcePackageRedeployment on the
        /// deployment, is what leads to two SkipIfAlreadyInstalled declarations in the manifest.
        /// </summary>
        public readonly Project Project = new Project { Name = "Web", DefaultToSkipIfAlreadyInstalled = true };
        public readonly ProjectGroup Group = new ProjectGroup { Name = "All" };
        public readonly DeploymentEnvironment Environment = new DeploymentEnvironment { Name = "Test" };
        public readonly DeploymentEnvironment Other = new DeploymentEnvironment { Name = "Prod" };
        public readonly Machine Web = new Machine { Name = "web01", Roles = { "web" } };
        /// <summary>
        /// The role "Web" is capitalised, yet the manifest test expects MachinesInRole("web") to
        /// list both machines, so role matching ignores case; Db is also the only "db" machine, the
        /// role Port is scoped to.
        /// </summary>
        public readonly Machine Db = new Machine { Name = "db01", Roles = { "db", "Web" } };
        public readonly DeploymentProcess Process = new DeploymentProcess();
        public readonly Release Release = new Release("1.1", null) { ReleaseNotes = "fixes" };
        public readonly Release Previous = new Release("1.0", null);
        public readonly ServerTask Task = new ServerTask { Name = "Deploy" };
        public readonly User Initiator = new User { Username = "admin", DisplayName = "Admin", EmailAddress = "a@b.c" };
        public readonly Documents.Model.Projects.Deployment Deployment = new Documents.Model.Projects.Deployment { Name = "Deploy 1.1", ForcePackageRedeployment = true };
        public readonly DeploymentAction Action = new DeploymentAction { Name = "Deploy web" };
        /// <summary>
        /// ProjectVariables and LibraryVariables are passed to the factories as they are and never
        /// stored.
        /// </summary>
        public readonly VariableCollection ProjectVariables = new VariableCollection();
        public readonly VariableCollection LibraryVariables = new VariableCollection();

        public Scenario()
        {
            var key = new byte[16];
            RandomNumberGenerator.Create().GetBytes(key);
            Encryption = new MasterKeyEncryption(key);

            Action.Properties[SpecialVariables.Action.Package.NuGetPackageId] = new PropertyValue("Web.App");
            Action.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue("web");
            var step = new DeploymentStep { Name = "Deploy web" };
            step.Actions.Add(Action);
            Process.Steps.Add(step);
            // session.Store gives each document its Id, so Project and Environment must be saved
            // here before their Ids are copied into the release and machines below, which are
            // saved after.
            Store.Save(Project, Group, Environment, Other, Process, Task, Initiator, Previous);
            Release.ProjectId = Previous.ProjectId = Project.Id;
            // StepName must equal the step's name "Deploy web" for the manifest to give version
            // 2.0.0 to that step's action.
            Release.SelectedPackages.Add(new PackageStepVersion { StepName = "Deploy web", Version = "2.0.0" });
            Web.EnvironmentIds.Add(Environment.Id);
            Db.EnvironmentIds.Add(Environment.Id);
            Store.Save(Release, Web, Db);

            // Conn has one value per environment; the manifest for Test keeps only "test", while
            // the release-creation variables keep both.
            ProjectVariables.Add(new VariableDeclaration("Conn", "test", new ScopeSpecification { { ScopeField.Environment, new ScopeValue(Environment.Id) } }));
            ProjectVariables.Add(new VariableDeclaration("Conn", "prod", new ScopeSpecification { { ScopeField.Environment, new ScopeValue(Other.Id) } }));
            // Scoped to the db role, Port resolves on Db but is null on Web.
            ProjectVariables.Add(new VariableDeclaration("Port", "80", new ScopeSpecification { { ScopeField.TargetRole, new ScopeValue("db") } }));
            // Stored as ciphertext; the manifest test expects GetVariableDefinitions to give back
            // "s3cret-value".
            ProjectVariables.Add(new VariableDeclaration("Password", Encryption.StringToCiphertext("s3cret-value")));
            LibraryVariables.Add(new VariableDeclaration("Shared", "lib"));
        }

        public VariableCollection CreateManifestVariables(RetentionPeriod retention)
        {
            // Web and Db are the deployment's machines in this order, and Previous supplies the
            // previous-release variables.
            return DeploymentManifestFactory.CreateManifestVariables(Encryption, Deployment, Project, Process, Environment, Release, Task,
                new[] { Web, Db }, retention, Group, Initiator, ProjectVariables, LibraryVariables, Previous);
        }

        public void Dispose()
        {
            Store.Dispose();
        }
    }

    static class StoreExtensions
    {
        /// <summary>
        /// All documents share one session and one SaveChanges, and each has its Id once
        /// session.Store returns.
        /// </summary>
        public static void Save(this IDocumentStore store, params object[] documents)
        {
            using (var session = store.OpenSession())
            {
                foreach (var document in documents) session.Store(document);
                session.SaveChanges();
            }
        }

        public static VariableDeclaration[] Named(this VariableCollection variables, string name)
        {
            return variables.Where(v => v.Name == name).ToArray();
        }

        public static string Value(this VariableCollection variables, string name)
        {
            // Single throws when the name is missing or repeated, so every Value assertion also
            // checks that exactly one declaration exists.
            return variables.Named(name).Single().CleartextValue;
        }
    }

    public class ManifestVariableTests
    {
        [Fact]
        public void TheManifestHoldsEveryKindOfVariable()
        {
            using (var scenario = new Scenario())
            {
                var variables = scenario.CreateManifestVariables(new RetentionPeriod(3, RetentionUnit.Items));

                Assert.Equal(scenario.Project.Id, variables.Value(SpecialVariables.Project.Id));
                Assert.Equal("Test", variables.Value(SpecialVariables.Environment.Name));
                Assert.Equal(scenario.Task.Id, variables.Value(SpecialVariables.Task.Id));
                Assert.Equal("1.1", variables.Value(SpecialVariables.Release.Number));
                // The machine list keeps the order of the array given to the factory: Web, then
                // Db.
                Assert.Equal(scenario.Web.Id + "," + scenario.Db.Id, variables.Value(SpecialVariables.Deployment.Machines));
                // With no specific machines chosen the variable is left out altogether rather than
                // set to an empty value.
                Assert.Empty(variables.Named(SpecialVariables.Deployment.SpecificMachines));
                Assert.Equal(scenario.Web.Id + "," + scenario.Db.Id, variables.Value(SpecialVariables.Environment.MachinesInRole("web")));
                Assert.Equal(scenario.Db.Id, variables.Value(SpecialVariables.Environment.MachinesInRole("db")));
                // Machine.Name is declared once per machine, each scoped to that machine's Id.
                Assert.Equal(scenario.Db.Id, variables.Named(SpecialVariables.Machine.Name).Single(v => v.CleartextValue == "db01").Scope[ScopeField.Machine].Single());
                Assert.Equal("/app#/deployments/" + scenario.Deployment.Id, variables.Value(SpecialVariables.Web.DeploymentLink));
                Assert.Equal("2.0.0", variables.Named(SpecialVariables.Action.Package.NuGetPackageVersion).Single().CleartextValue);
                // The version is scoped to the action's Id, and the indexed name on the next line
                // carries it unscoped.
                Assert.Equal(scenario.Action.Id, variables.Named(SpecialVariables.Action.Package.NuGetPackageVersion).Single().Scope[ScopeField.Action].Single());
                Assert.Equal("2.0.0", variables.Value("Octopus.Action[Deploy web].Package.NuGetPackageVersion"));
                Assert.Equal("Web.App", variables.Value("Octopus.Step[0].Package.NuGetPackageId"));
                Assert.Equal("admin", variables.Value(SpecialVariables.Deployment.CreatedBy.Username));
                Assert.Equal("3", variables.Value(SpecialVariables.RetentionPolicyItemsToKeep));
                Assert.Equal("False", variables.Value(SpecialVariables.UseGuidedFailure));
                // The project's default gives "True" with no scope; the deployment's forced
                // redeployment adds "False" under the Private scope.
                var skip = variables.Named(SpecialVariables.Action.Package.SkipIfAlreadyInstalled);
                Assert.Equal("True", skip.Single(v => v.Scope.Count == 0).CleartextValue);
                Assert.Equal("False", skip.Single(v => v.Scope.ContainsKey(ScopeField.Private)).CleartextValue);
                Assert.Equal("test", variables.Value("Conn"));
                // The kept Conn is rescoped to the project instead of the environment.
                Assert.Equal(scenario.Project.Id, variables.Named("Conn").Single().Scope[ScopeField.Project].Single());
                Assert.Equal("lib", variables.Value("Shared"));
                var port = variables.Named("Port");
                // Port appears twice: once with its TargetRole scope and once copied to a Role
                // scope.
                Assert.Contains(port, v => v.Scope.ContainsKey(ScopeField.TargetRole));
                Assert.Contains(port, v => v.Scope.ContainsKey(ScopeField.Role) && !v.Scope.ContainsKey(ScopeField.TargetRole));
                Assert.Equal("1.0", variables.Value(SpecialVariables.Release.Previous.Number));

                // Keep-forever retention writes no items count, and retention in days writes
                // DaysToKeep instead, e.g. 7 days gives "7".
                Assert.Empty(scenario.CreateManifestVariables(RetentionPeriod.KeepForever()).Named(SpecialVariables.RetentionPolicyItemsToKeep));
                Assert.Equal("7", scenario.CreateManifestVariables(new RetentionPeriod(7, RetentionUnit.Days)).Value(SpecialVariables.RetentionPolicyDaysToKeep));
            }
        }

        [Fact]
        public void ReleaseCreationVariablesHoldTheProjectStepsInitiatorAndAllUserVariables()
        {
            using (var scenario = new Scenario())
            {
                var variables = DeploymentManifestFactory.CreateReleaseCreationVariables(scenario.Project, scenario.Process, scenario.Group,
                    scenario.ProjectVariables, scenario.Initiator, scenario.LibraryVariables);

                Assert.Equal("All", variables.Value(SpecialVariables.ProjectGroup.Name));
                Assert.Equal("Web.App", variables.Value("Octopus.Action[Deploy web].Package.NuGetPackageId"));
                Assert.Equal("a@b.c", variables.Value(SpecialVariables.Deployment.CreatedBy.EmailAddress));
                // Release creation filters nothing by environment, so both Conn values remain, and
                // it has no machine variables.
                Assert.Equal(2, variables.Named("Conn").Length);
                Assert.Empty(variables.Named(SpecialVariables.Deployment.Machines));
            }
        }
    }

    public class DeploymentManifestTests
    {
        [Fact]
        public void DefinitionsAreResolvedForTheActionAndMachineAndSensitiveValuesMasked()
        {
            using (var scenario = new Scenario())
            {
                scenario.Deployment.ProjectId = scenario.Project.Id;
                scenario.Deployment.EnvironmentId = scenario.Environment.Id;
                // This is set before CreateManifestVariables so the manifest carries Db as the one
                // specific machine.
                scenario.Deployment.SpecificMachineIds.Add(scenario.Db.Id);
                var set = new VariableSet { Variables = scenario.CreateManifestVariables(RetentionPeriod.KeepForever()) };
                var manifest = new DeploymentManifest(scenario.Deployment, scenario.Process, set, scenario.Encryption);

                var onDb = manifest.GetVariableDefinitions(scenario.Action, scenario.Db);
                Assert.Equal("db01", onDb.Get(SpecialVariables.Machine.Name));
                Assert.Equal("2.0.0", onDb.Get(SpecialVariables.Action.Package.NuGetPackageVersion));
                // For the action the Private-scoped "False" wins over the unscoped "True".
                Assert.Equal("False", onDb.Get(SpecialVariables.Action.Package.SkipIfAlreadyInstalled));
                Assert.Equal("test", onDb.Get("Conn"));
                Assert.Equal("80", onDb.Get("Port"));
                // The action targets "web", and both Web and Db hold that role, but the specific
                // machine list narrows the result to Db.
                Assert.Equal(new[] { scenario.Db.Id }, onDb.GetMachinesInActionTargetRoles());
                Assert.Null(manifest.GetVariableDefinitions(scenario.Action, scenario.Web).Get("Port"));
                Assert.Equal("s3cret-value", onDb.Get("Password"));
                // By this point the cleartext of Password is masked by the process-wide
                // MaskingContext.Permanent in any text.
                Assert.Equal("password: ********", MaskingContext.Permanent.Mask("password: s3cret-value"));

                // Output recorded for Db appears for everyone under the name with [db01], and
                // under the short Output.Result name only when resolving for Db, as the last two
                // asserts show.
                manifest.UpdateWithOutputVariables(scenario.Action, new VariableDictionary(new[] { new Variable("Result", "ok") }), scenario.Db);
                manifest.UpdateWithGlobalVariables(new VariableCollection { new VariableDeclaration("Global", "g") });
                manifest.UpdateWithStatusVariable("Octopus.Deployment.Error", "first");
                // A second status value under the same name replaces the first.
                manifest.UpdateWithStatusVariable("Octopus.Deployment.Error", "second");

                var after = manifest.GetVariableDefinitions();
                Assert.Equal("ok", after.Get("Octopus.Action[Deploy web].Output[db01].Result"));
                Assert.Equal("g", after.Get("Global"));
                Assert.Equal("second", after.Get("Octopus.Deployment.Error"));
                Assert.Equal("ok", manifest.GetVariableDefinitions(scenario.Action, scenario.Db).Get("Octopus.Action[Deploy web].Output.Result"));
                Assert.Null(manifest.GetVariableDefinitions(scenario.Action, scenario.Web).Get("Octopus.Action[Deploy web].Output.Result"));
            }
        }

        [Fact]
        public void TheLoaderLoadsAStoredDeploymentWithItsProcessAndVariables()
        {
            using (var scenario = new Scenario())
            {
                var set = new VariableSet { Variables = { new VariableDeclaration("A", "1") } };
                // The set is saved first so its Id exists before the deployment points to it.
                scenario.Store.Save(set);
                scenario.Deployment.DeploymentProcessId = scenario.Process.Id;
                scenario.Deployment.ManifestVariableSetId = set.Id;
                scenario.Store.Save(scenario.Deployment);
                var loader = new ManifestLoader(scenario.Store, Octopus.Platform.Diagnostics.Log.Octopus(), scenario.Encryption);

                // GetAwaiter().GetResult() rethrows the original exception, so the Assert.Throws
                // below sees ResourceNotFoundException rather than an AggregateException.
                var manifest = loader.LoadAsync(scenario.Deployment.Id).GetAwaiter().GetResult();

                Assert.Equal(scenario.Deployment.Id, manifest.Deployment.Id);
                Assert.Equal("Deploy web", manifest.Process.Steps.Single().Name);
                Assert.Equal("1", manifest.ManifestVariableSet.Variables.Single().CleartextValue);
                Assert.Throws<ResourceNotFoundException>(() => loader.LoadAsync("deployments-404").GetAwaiter().GetResult());
            }
        }
    }

    public class RulesTests
    {
        [Fact]
        public void RequireReportsMissingOrBlankPropertiesOfTheActionOrStep()
        {
            // Each Require adds a property that must be set, and errors come back in Require
            // order.
            var validator = new DeploymentActionValidator().Require("Octopus.Action.Package.NuGetPackageId", "Which package?").Require("Url", "Which URL?");
            // A whitespace-only value counts as missing, just as an absent property does.
            var action = new PropertiesDictionary { { "Url", new PropertyValue(" ") } };
            var step = new PropertiesDictionary();

            var errors = validator.GetValidationErrors(action, step).ToList();
            Assert.Equal(new[] { "Octopus.Action.Package.NuGetPackageId", "Url" }, errors.Select(e => e.PropertyName));
            Assert.Equal("Which package?", errors[0].ErrorMessage);

            // A requirement is met when either the action or the step holds the property, and an
            // encrypted value counts as set.
            step["Octopus.Action.Package.NuGetPackageId"] = new PropertyValue("Web");
            action["Url"] = new PropertyValue(new EncryptedBytes(new byte[16], new byte[16]));
            Assert.Empty(validator.GetValidationErrors(action, step));
        }

        [Fact]
        public void MachinesInRolesNarrowedToSpecificMachines()
        {
            var variables = new VariableDictionary();
            variables.SetMachinesInRole("web", new ReferenceCollection(new[] { "machines-1", "machines-2" }));
            variables.SetMachinesInRole("db", new ReferenceCollection("machines-3"));
            // TargetRoles is a comma-separated list of role names.
            variables.Set(SpecialVariables.Action.TargetRoles, "web,db");

            Assert.Equal(new[] { "machines-1", "machines-2" }, variables.GetMachinesInRole("web"));
            // The union of both roles is machines 1, 2 and 3; OrderBy is there because its order
            // is not asserted.
            Assert.Equal(new[] { "machines-1", "machines-2", "machines-3" }, variables.GetMachinesInActionTargetRoles().OrderBy(m => m));
            variables.Set(SpecialVariables.Deployment.SpecificMachines, "machines-3,machines-9");
            // Specific machines intersect the role machines: machines-3 stays, and machines-9 is
            // dropped because it is in no role.
            Assert.Equal(new[] { "machines-3" }, variables.GetMachinesInActionTargetRoles());
        }
    }
}
