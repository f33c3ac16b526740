/*
 * Checks ResourceMapper directly: documents converted to resources, resources applied to new and
 * to existing documents, and a bare mapping between plain types. PersistenceRuleTests then goes
 * through the API harness to show that referenced ids must exist and that machine roles take their
 * known casing. HelperTests covers served link prefixes, a serializer that refuses to run, ETag
 * matching, how machine state ranks into a status, URL encoding and copying cookies.
 */
using System.Linq;
using Nancy;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Lifecycles;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Model;
using Octopus.Platform.Web.Api;
using Octopus.Server.Web;
using Pipefish.Transport;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Xunit;

namespace Octopus.Platform.Web.Tests
{
    public class MappingTests
    {
        /// <summary>
        /// The distributor has never seen any machine, so every status mapped here stays Unknown.
        /// </summary>
        static readonly ResourceMapper Mapper = new ResourceMapper(new DistributionStatus(new SecureTcpServerDistributor(new InMemoryMessageStore())));

        [Fact]
        public void DocumentsAndResourcesCopySameNamedMembersByTheirRules()
        {
            var machine = new Machine { Name = "web01", Squid = "SQ-1", Roles = { "web", "app" }, EnvironmentIds = { "environments-1" }, CommunicationStyle = CommunicationStyle.TentacleActive }.WithId("machines-1");
            // Simple mode still produces the Self link and the connection status checked below.
            var resource = Mapper.ConvertTo<MachineResource>(machine, ResourceMapperMode.Simple);
            Assert.Equal("machines-1", resource.Id);
            // The enum comes out as its name.
            Assert.Equal("TentacleActive", resource.CommunicationStyle);
            // Roles come out sorted: "web", "app" becomes "app", "web".
            Assert.Equal(new[] { "app", "web" }, resource.Roles);
            Assert.Equal(MachineModelStatus.Unknown, resource.Status);
            // The mapper leaves links app-relative ("~/"); the host rewrites them to the /octopus
            // base path when serving them.
            Assert.Equal("~/api/machines/machines-1", resource.Links["Self"]);

            var created = new Machine();
            // Applying to a new document ignores the resource's Id, trims Name, trims and
            // upper-cases Squid (" sq-2 " becomes "SQ-2"), and parses the style string into the
            // enum.
            Mapper.ApplyToNew(new MachineResource { Id = "machines-9", Name = "  db01 ", Squid = " sq-2 ", Thumbprint = "AB", CommunicationStyle = "TentaclePassive", Roles = new ReferenceCollection("db") }, created);
            Assert.Null(created.Id);
            Assert.Equal("db01", created.Name);
            Assert.Equal("SQ-2", created.Squid);
            Assert.Equal(CommunicationStyle.TentaclePassive, created.CommunicationStyle);
            Assert.Equal(new[] { "db" }, created.Roles);

            var roles = machine.Roles;
            // Applying to an existing document leaves Squid as it was, and refills the existing
            // roles collection instead of replacing it.
            Mapper.ApplyToExisting(new MachineResource { Name = "web02", Squid = "SQ-OTHER", Roles = new ReferenceCollection("api") }, machine);
            Assert.Equal("web02", machine.Name);
            Assert.Equal("SQ-1", machine.Squid);
            Assert.Same(roles, machine.Roles);
            Assert.Equal(new[] { "api" }, machine.Roles);

            // DisplayName comes out as the username.
            var user = Mapper.ConvertTo<UserResource>(new User { Username = "ann" }.WithId("users-1"));
            Assert.Equal("ann", user.DisplayName);
            var lifecycle = new Lifecycle { Name = "Default" };
            lifecycle.Phases.Add(new Phase { Name = "Dev" });
            // Nested collections are mapped item by item: each Phase becomes a phase resource.
            Assert.Equal("Dev", Mapper.ConvertTo<LifecycleResource>(lifecycle).Phases.Single().Name);
            // Task resources link to their interruptions through a "regarding" query on the task
            // id.
            Assert.Equal("~/api/interruptions?regarding=servertasks-1", Mapper.ConvertTo<TaskResource>(new Octopus.Platform.Documents.Model.ServerTasks.ServerTask().WithId("servertasks-1")).Links["Interruptions"]);

            var holder = new ValueHolder();
            // A mapping between plain types copies the same-named object property as it is.
            ResourceMapping.Create<ValueHolder, ValueHolder, object>().ModelToResource(new ValueHolder { Value = "plain" }, holder, null, false);
            Assert.Equal("plain", holder.Value);
        }

        /// <summary>
        /// Serves as both model and resource type for the plain mapping.
        /// </summary>
        public class ValueHolder
        {
            public object Value { get; set; }
        }
    }

    public class PersistenceRuleTests
    {
        [Fact]
        public void ReferencedDocumentsMustExistAndMachineRolesTakeTheirKnownCasing()
        {
            using (var api = new ApiHarness())
            {
                // A real environment is created first, so the request below can mix an existing id
                // with a missing one.
                var environment = api.Send("POST", "/api/environments", new { Name = "Test" }, api.AdminKey).Json["Id"].ToString();
                var missing = api.Send("POST", "/api/machines", new { Name = "web01", Squid = "SQ-1", EnvironmentIds = new[] { environment, "environments-404" }, Roles = new[] { "Web-Server" } }, api.AdminKey);
                Assert.Equal(HttpStatusCode.BadRequest, missing.Status);
                // The id's quotes appear escaped twice because the message is a quoted string
                // inside the JSON body.
                Assert.Contains("\\\"environments-404\\\" provided for EnvironmentIds", missing.Body);

                Assert.Equal(HttpStatusCode.Created, api.Send("POST", "/api/machines", new { Name = "web01", Squid = "SQ-1", EnvironmentIds = new[] { environment }, Roles = new[] { "Web-Server" } }, api.AdminKey).Status);
                // The query waits on RolesInUse so the rule on the next request can see
                // "Web-Server".
                using (var session = api.Store.OpenSession())
                    session.Query<Octopus.Platform.Documents.Persistence.Indexes.RolesInUse.Result, Octopus.Platform.Documents.Persistence.Indexes.RolesInUse>().Customize(q => q.WaitForNonStaleResults()).ToList();
                var second = api.Send("POST", "/api/machines", new { Name = "web02", Squid = "SQ-2", EnvironmentIds = new[] { environment }, Roles = new[] { "web-server", "db" } }, api.AdminKey);
                // "web-server" takes the known casing "Web-Server", and the unknown "db" is kept
                // as sent. The ordinal sort puts "W" (87) before "d" (100).
                Assert.Equal(new[] { "Web-Server", "db" }, second.Json["Roles"].Select(r => (string)r).OrderBy(r => r, System.StringComparer.Ordinal));
            }
        }
    }

    public class HelperTests
    {
        [Fact]
        public void JsonAndETagsAndStatusesAndUrlEncoding()
        {
            using (var api = new ApiHarness())
            {
                var created = api.Send("POST", "/api/environments", new { Name = "Test" }, api.AdminKey);
                // The same "~/" link the mapper produces comes back with the /octopus base path
                // once served.
                Assert.StartsWith("/octopus/api/environments/", (string)created.Json["Links"]["Self"]);
            }
            // The serializer refuses to serialize and throws NotSupportedException.
            Assert.Throws<System.NotSupportedException>(() => new Octopus.Platform.Web.Json.DoNotUseJsonNetSerializer().Serialize("application/json", new object(), new System.IO.MemoryStream()));

            // The dynamic tag built from a value matches that value, as does the same value in
            // plain quotes.
            var dynamicTag = ETagHelper.GetDynamicContentETag("01-02");
            Assert.True(ETagHelper.Matches(dynamicTag, "01-02"));
            Assert.True(ETagHelper.Matches("\"01-02\"", "01-02"));
            // An empty If-None-Match never matches.
            Assert.False(ETagHelper.Matches("", "01-02"));
            Assert.False(ETagHelper.Matches("\"other\"", "01-02"));

            MachineModelStatus status;
            string summary;
            var machine = new Machine { StatusSummary = "stored", Health = new MachineHealth { Status = MachineStatus.Online } };
            var connected = new ConnectionStatus("Secure TCP", "ok", 0, 0, System.DateTimeOffset.Now, null, null);
            // Status and summary come from the connection passed in, not from the stored
            // StatusSummary or Health.
            MachineStatusHelper.GetConnectionStatus(machine, connected, out status, out summary);
            Assert.Equal(MachineModelStatus.Online, status);
            MachineStatusHelper.GetConnectionStatus(machine, new ConnectionStatus("Unknown", "never seen", 0, 0, null, null, null), out status, out summary);
            Assert.Equal(MachineModelStatus.Unknown, status);
            Assert.Equal("never seen", summary);
            MachineStatusHelper.GetConnectionStatus(machine, new ConnectionStatus("Secure TCP", "down", 0, 0, null, System.DateTimeOffset.Now, null), out status, out summary);
            Assert.Equal(MachineModelStatus.Offline, status);
            machine.NeedsUpgrading = true;
            MachineStatusHelper.GetConnectionStatus(machine, connected, out status, out summary);
            // NeedsUpgrading turns a connected machine into Inconsistent.
            Assert.Equal(MachineModelStatus.Inconsistent, status);
            machine.IsDisabled = true;
            MachineStatusHelper.GetConnectionStatus(machine, connected, out status, out summary);
            // Disabled outranks the pending upgrade, which is still set.
            Assert.Equal(MachineModelStatus.Disabled, status);

            // A space becomes "+" and a slash becomes a lower-case "%2f"; decoding reverses both.
            Assert.Equal("a+b%2fc", "a b/c".UrlEncode());
            Assert.Equal("a b/c", "a+b%2fc".UrlDecode());
            var source = new Response().WithCookie("session", "1");
            // WithCookies copies the other response's cookies onto this one.
            Assert.Equal("session", new Response().WithCookies(source).Cookies.Single().Name);
        }
    }
}
