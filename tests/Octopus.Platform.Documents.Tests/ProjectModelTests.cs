/*
 * Checks the domain model in memory, with no document store: release defects and variables,
 * deployment process numbering and role lookup, variable scoping, slicing and copying, and
 * encryption of secrets. Keys creates one random master key per run and wraps it in the shared
 * Encryption instance that all these tests use. Values encrypted and decrypted with that shared
 * key must round-trip. Tests that need a wrong key build a second MasterKeyEncryption from
 * NewMasterKey, and decryption with it must then either fail or give a different value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Variables;
using Octopus.Shared.Security;
using Xunit;

namespace Octopus.Platform.Documents.Tests
{
    public static class Keys
    {
        /// <summary>
        /// Each call returns a fresh 16-byte key filled by the cryptographic random generator, so
        /// two calls give unrelated keys.
        /// </summary>
        public static byte[] NewMasterKey()
        {
            var key = new byte[16];
            RandomNumberGenerator.Create().GetBytes(key);
            return key;
        }

        /// <summary>
        /// The static initializer runs once, so every test in the run shares the same key.
        /// </summary>
        public static readonly IMasterKeyEncryption Encryption = new MasterKeyEncryption(NewMasterKey());
    }

    public class ReleaseTests
    {
        /// <summary>
        /// Defect state depends only on the latest entry: reporting while one is outstanding
        /// throws, and resolving twice throws.
        /// </summary>
        [Fact]
        public void DefectsFollowTheLastEntry()
        {
            var release = new Release("1.0.0", "projects-1");
            release.ReportDefect("broken", DefectStatus.Outstanding);
            Assert.True(release.HasUnresolvedDefect());
            Assert.Throws<AlreadyHasUnresolvedDefectException>(() => release.ReportDefect("again", DefectStatus.Outstanding));

            release.ResolveDefect();
            Assert.False(release.HasUnresolvedDefect());
            Assert.Throws<DefectAlreadyResolvedException>(() => release.ResolveDefect());
            release.ReportDefect("again", DefectStatus.Outstanding);
            // After report, resolve and report again there are two entries, and the latest has
            // index 1.
            Assert.Equal(1, release.GetLatestDefectIndex());
        }

        [Fact]
        public void VersionPackagesAndVariables()
        {
            var release = new Release("1.2.3", "projects-1") { ReleaseNotes = "notes" };
            release.SelectedPackages.Add(new PackageStepVersion { StepName = "Deploy web", Version = "2.0.0" });

            // VersionByProject joins the project id and the version with "/", in that order.
            Assert.Equal("projects-1/1.2.3", release.VersionByProject);
            // A selected package version is found by matching the step name against the action
            // name; an action with no match gives null.
            Assert.Equal("2.0.0", release.GetSelectedPackageVersion(new DeploymentAction { Name = "Deploy web" }));
            Assert.Null(release.GetSelectedPackageVersion(new DeploymentAction { Name = "Other" }));

            var variables = new VariableCollection();
            release.ContributeVariables(variables);
            // Applying with an empty scope shows the release number and notes that
            // ContributeVariables added.
            var applied = variables.Apply(new ScopeSpecification(), Keys.Encryption);
            Assert.Equal("1.2.3", applied.Get(SpecialVariables.Release.Number));
            Assert.Equal("notes", applied.Get(SpecialVariables.Release.Notes));
        }
    }

    public class DeploymentProcessTests
    {
        /// <summary>
        /// Builds an action. The package flag sets a package id property, and roles sets a
        /// comma-separated TargetRoles property.
        /// </summary>
        static DeploymentAction Action(string name, bool package = false, string roles = null)
        {
            var action = new DeploymentAction { Name = name };
            if (package) action.Properties[SpecialVariables.Action.Package.NuGetPackageId] = new PropertyValue("Web");
            if (roles != null) action.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue(roles);
            return action;
        }

        /// <summary>
        /// Builds three steps. Deploy has its own TargetRoles of "web-server" while its actions
        /// carry their own roles. Finish has TargetRoles "db" and RequiresPackagesToBeAcquired set.
        /// </summary>
        static DeploymentProcess Process()
        {
            var process = new DeploymentProcess();
            var first = new DeploymentStep { Name = "Notify" };
            first.Actions.Add(Action("Email"));
            var second = new DeploymentStep { Name = "Deploy" };
            second.Actions.Add(Action("Web", package: true, roles: "web-server, app"));
            second.Actions.Add(Action("Db", roles: "db"));
            second.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue("web-server");
            var third = new DeploymentStep { Name = "Finish", RequiresPackagesToBeAcquired = true };
            third.Actions.Add(Action("Done"));
            third.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue("db");
            process.Steps.AddRange(new[] { first, second, third });
            return process;
        }

        [Fact]
        public void NumbersIndexesAndPackageAcquisition()
        {
            var process = Process();
            var web = process.FindActionByName("Web");

            // Step numbers are one-based strings: the second step is "2".
            Assert.Equal("2", process.GetStepNumber(process.Steps[1].Id));
            // An action in a single-action step is numbered like its step ("1"); an action in a
            // multi-action step gets a suffix, so Web becomes "2.1".
            Assert.Equal("1", process.GetActionNumber(process.FindActionByName("Email")));
            Assert.Equal("2.1", process.GetActionNumber(web));
            Assert.Equal(1, process.GetActionIndex(web));
            Assert.Same(web, process.FindAction(web.Id));
            // The split falls before Deploy, the first step with a package action, so Finish
            // counts as post-acquisition as well.
            Assert.Equal(new[] { "Notify" }, process.GetPreAcquisitionSteps().Select(s => s.Name));
            Assert.Equal(new[] { "Deploy", "Finish" }, process.GetPostAcquisitionSteps().Select(s => s.Name));
            Assert.Equal(new[] { web }, process.GetPackageActions());
            // An unknown step id raises KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => process.GetStepNumber("missing"));
        }

        [Fact]
        public void TargetRolesMergeTheStepOverTheActionAndSnapshotsAreFrozenCopies()
        {
            var process = Process();

            // Db declares "db", but its step's "web-server" wins, so a step's roles replace those
            // of its actions.
            Assert.Equal(new[] { "web-server" }, process.GetTargetRoles(process.FindActionByName("Db").Id, Keys.Encryption));
            // The process-wide roles come from the steps that declare them, "web-server" and "db".
            // The action-level "app" is not included. The result is sorted because its order is
            // not asserted.
            Assert.Equal(new[] { "db", "web-server" }, process.GetTargetRoles(Keys.Encryption).OrderBy(r => r));
            // An unknown action id raises ArgumentException here, unlike GetStepNumber.
            Assert.Throws<ArgumentException>(() => process.GetTargetRoles("missing", Keys.Encryption));

            var snapshot = (DeploymentProcess)process.Snapshot();
            // Renaming a step of the frozen snapshot does not throw and does not touch the
            // original process, while action Ids are copied unchanged.
            snapshot.Steps[0].Name = "Changed";
            Assert.True(snapshot.IsFrozen);
            Assert.Equal("Notify", process.Steps[0].Name);
            Assert.Equal(process.Steps[1].Actions[0].Id, snapshot.Steps[1].Actions[0].Id);
        }
    }

    public class VariableTests
    {
        /// <summary>
        /// Builds a scope with one field that holds all the given values.
        /// </summary>
        static ScopeSpecification Scope(ScopeField field, params string[] values)
        {
            return new ScopeSpecification { { field, new ScopeValue(values) } };
        }

        [Fact]
        public void ApplyTakesTheMostSpecificApplicableValueAndDecrypts()
        {
            var variables = new VariableCollection
            {
                new VariableDeclaration("Conn", "default"),
                new VariableDeclaration("conn", "test", Scope(ScopeField.Environment, "environments-1")),
                new VariableDeclaration("Conn", "web", Scope(ScopeField.Role, "web")),
                new VariableDeclaration("Conn", "prod", Scope(ScopeField.Environment, "environments-2")),
                new VariableDeclaration("Secret", Keys.Encryption.StringToCiphertext("s3cret"))
            };
            var scenario = new Dictionary<ScopeField, ScopeValue>
            {
                { ScopeField.Environment, new ScopeValue("environments-1") },
                { ScopeField.MachineRole, new ScopeValue(new[] { "db" }) }
            };

            // Case is ignored in names: "Conn" and "conn" are one variable, and the lookup uses
            // "CONN". For environments-1 with machine role "db", the environment-scoped "test"
            // beats the unscoped "default". The role-scoped "web" does not match "db", and "prod"
            // is for another environment.
            var applied = variables.Apply(scenario, Keys.Encryption);
            Assert.Equal("test", applied.Get("CONN"));
            Assert.Equal("s3cret", applied.Get("Secret"));
            Assert.True(applied.Single(v => v.Name == "Secret").IsSensitive);

            scenario[ScopeField.MachineRole] = new ScopeValue("web");
            // With machine role "web", the Role-scoped value "web" beats the environment-scoped
            // "test", even though both match.
            Assert.Equal("web", variables.Apply(scenario, Keys.Encryption).Get("Conn"));
            // Only the unscoped declaration fits environments-9, so the single-field overload
            // returns "default".
            Assert.Equal("default", variables.Apply(ScopeField.Environment, new ScopeValue("environments-9"), Keys.Encryption).Get("Conn"));
        }

        [Fact]
        public void SliceDropsExcludedVariablesAndExtendAndSnapshotCopy()
        {
            var variables = new VariableCollection
            {
                new VariableDeclaration("A", "all"),
                new VariableDeclaration("B", "one", Scope(ScopeField.Environment, "environments-1")),
                new VariableDeclaration("C", "two", Scope(ScopeField.Environment, "environments-2"))
            };

            // Slice keeps unscoped variables and those whose scope matches, and drops C, which is
            // scoped to another environment.
            var slice = variables.Slice(Scope(ScopeField.Environment, "environments-1"));
            Assert.Equal(new[] { "A", "B" }, slice.Select(v => v.Name));
            // Slice returns copies: adding a scope to the first slice entry leaves the original
            // unscoped.
            slice[0].Scope.Add(ScopeField.Machine, new ScopeValue("machines-1"));
            Assert.Empty(variables[0].Scope);

            var extended = new VariableCollection();
            extended.Extend(variables);
            // Extend keeps the Id of each variable it copies in.
            Assert.Equal(variables.Select(v => v.Id), extended.Select(v => v.Id));

            var set = new VariableSet { OwnerId = "projects-1", Variables = variables };
            var snapshot = (VariableSet)set.Snapshot();
            Assert.True(snapshot.IsFrozen);
            Assert.Equal(3, snapshot.Variables.Count);
            // The frozen snapshot holds copies of the variables, not the same instances.
            Assert.NotSame(variables[0], snapshot.Variables[0]);
        }

        [Fact]
        public void ValuesHoldCleartextOrCiphertextNeverBoth()
        {
            var encrypted = Keys.Encryption.StringToCiphertext("pw");
            var variable = new VariableDeclaration("Password", "plain");
            // Setting EncryptedValue clears the cleartext, and ToString then masks the value; "in
            // all" reflects an empty scope.
            variable.EncryptedValue = encrypted;
            Assert.Null(variable.CleartextValue);
            Assert.Equal("Password = ******** in all", variable.ToString());
            // Setting the cleartext again clears the ciphertext, so a value never holds both.
            variable.CleartextValue = "plain";
            Assert.Null(variable.EncryptedValue);
            Assert.Equal("Password = plain in all", variable.ToString());

            var value = new PropertyValue(encrypted);
            Assert.True(value.IsEncrypted);
            Assert.Equal("pw", value.GetValue(Keys.Encryption));
            // PropertyValue follows the same rule: assigning cleartext turns IsEncrypted off, and
            // ToPlaintextString returns it unchanged.
            value.CleartextValue = "x";
            Assert.False(value.IsEncrypted);
            Assert.Equal("x", Keys.Encryption.ToPlaintextString(value));
        }
    }

    public class SecretTests
    {
        [Fact]
        public void FeedCredentialsRoundTripAndAWrongKeyFails()
        {
            var feed = new Feed("Private", "https://feed.example/");
            // SetCredentials encrypts the password with the given key; it decrypts to "pw" only
            // with that key.
            feed.SetCredentials("me", "pw", Keys.Encryption);

            Assert.Equal("pw", feed.DecryptPassword(Keys.Encryption));
            Assert.Equal("pw", ((System.Net.NetworkCredential)feed.GetCredentials(Keys.Encryption)).Password);
            // The stored ciphertext must not read as the password when decoded as UTF-8.
            Assert.NotEqual("pw", System.Text.Encoding.UTF8.GetString(feed.Password.Ciphertext));
            // Under a fresh key, decryption must either throw CryptographicException (which the
            // helper maps to null) or give something other than "pw".
            Assert.NotEqual("pw", DecryptOrNull(feed, new MasterKeyEncryption(Keys.NewMasterKey())));

            // With an empty user name, no password is stored at all.
            feed.SetCredentials("", "pw", Keys.Encryption);
            Assert.Null(feed.Password);
        }

        static string DecryptOrNull(Feed feed, IMasterKeyEncryption wrongKey)
        {
            try { return feed.DecryptPassword(wrongKey); }
            catch (CryptographicException) { return null; }
        }

        [Fact]
        public void CertificatesRoundTripWithTheirPrivateKey()
        {
            // Generates a certificate with a private key and stores it encrypted in the document.
            var original = new CertificateGenerator().GenerateNew("CN=stored");
            var document = new Certificate();
            document.SetX509Certificate(original, Keys.Encryption);

            var restored = document.AsX509Certificate(Keys.Encryption);
            Assert.Equal(original.Thumbprint, restored.Thumbprint);
            Assert.True(restored.HasPrivateKey);
            // The document's Name is taken from the certificate subject.
            Assert.Equal("CN=stored", document.Name);
            // ThrowsAny accepts subclasses, so any CryptographicException raised when loading
            // under a wrong key passes.
            Assert.ThrowsAny<CryptographicException>(() => document.AsX509Certificate(new MasterKeyEncryption(Keys.NewMasterKey())));
        }

        [Fact]
        public void StreamsRoundTrip()
        {
            // 5000 seeded random bytes are encrypted as a stream, decrypted as a stream, and must
            // come back byte for byte.
            var plaintext = new byte[5000];
            new Random(1).NextBytes(plaintext);
            var ciphertext = Keys.Encryption.ReadAsCiphertext(new System.IO.MemoryStream(plaintext));
            var decrypted = new System.IO.MemoryStream();
            Keys.Encryption.ReadAsPlaintext(ciphertext).CopyTo(decrypted);
            Assert.Equal(plaintext, decrypted.ToArray());
        }
    }
}
