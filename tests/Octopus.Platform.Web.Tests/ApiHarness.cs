/*
 * Hosts the web API inside the test process, with no network. ApiHarness puts an in-memory
 * embedded RavenDB store into the web host container, boots Nancy, and adds an administrator whose
 * API key tests pass to Send. Send builds a Nancy Request by hand and runs it through the engine.
 * It wraps the status and the UTF-8 body in a Result, whose Json property parses the body again on
 * every read. EnvironmentsApi declares the routes the tests call, mixing paged, list, load,
 * create, modify, background delete and unsupported descriptors under different access rules.
 * StoreExtensions let tests add documents directly, bypassing the API.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Nancy;
using Nancy.IO;
using Newtonsoft.Json.Linq;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Api;
using Octopus.Platform.Web.Security;
using Octopus.Server.Web;
using Octopus.Shared.Configuration;
using Pipefish.Transport;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Raven.Client;
using Raven.Client.Embedded;

// Embedded stores share the compiled index cache of the test folder: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Octopus.Platform.Web.Tests
{
    /// <summary>
    /// The framework as a user of it writes it: environments served through each kind of descriptor.
    /// </summary>
    public class EnvironmentsApi : ApiDefinition
    {
        public EnvironmentsApi()
        {
            // Two items per page makes paging visible with few documents: three environments fill
            // a page at skip 0 and one at skip 2. The template supplies the page links, which come
            // back prefixed with the /octopus base path.
            Get["/api/environments"] = Index<EnvironmentsIndex, DeploymentEnvironment, EnvironmentResource>().WithItemsPerPage(2).WithLinkTemplate("~/api/environments{?skip}").AllowEveryone();
            Get["/api/environments/all"] = ListAll<EnvironmentsIndex, DeploymentEnvironment, EnvironmentResource>().AllowEveryone();
            Get["/api/environments/{id}"] = Load<DeploymentEnvironment, EnvironmentResource>().AllowEveryone();
            // Without AllowEveryone, creating needs a permission the caller's role grants. The
            // /api/environments/open route below is the same descriptor with that check lifted.
            Post["/api/environments"] = Create<DeploymentEnvironment, EnvironmentResource>();
            Put["/api/environments/{id}"] = Modify<DeploymentEnvironment, EnvironmentResource>();
            // The delete is queued as a server task instead of being done in the request; tests
            // run the queue themselves with DeleteTaskRunner.
            Delete["/api/environments/{id}"] = DeleteOnBackground<DeploymentEnvironment, EnvironmentResource>();
            // The rule gives incoming machine roles the casing of roles already in use, so
            // "web-server" is stored as an existing "Web-Server".
            Post["/api/machines"] = Create<Machine, MachineResource>().WithRule(new Octopus.Platform.Web.Api.PersistenceRules.NormalizeMachineRoleRule());
            Post["/api/environments/open"] = Create<DeploymentEnvironment, EnvironmentResource>().AllowEveryone();
            // Results are narrowed to the projects or environments of the caller's teams that
            // grant InterruptionViewSubmit; a caller without it is refused outright.
            Get["/api/interruptions"] = Index<InterruptionsIndex, Octopus.Platform.Documents.Model.ServerTasks.Interruption, InterruptionResource>().WithLinkTemplate("~/api/interruptions{?skip}").RequireScopedPermission(Permission.InterruptionViewSubmit);
            // Anonymous access means this answers BadRequest even to a request without an API key.
            Get["/api/unsupported"] = NotSupported().AllowAnonymousAccess();
            // Machines are narrowed to the environments of the teams granting VariableView.
            Get["/api/machines"] = Index<MachinesIndex, Machine, MachineResource>().WithLinkTemplate("~/api/machines{?skip}").RequireMachinePermission(Permission.VariableView);
            // The rule refuses a key whose owner differs from the userId in the path.
            Get["/api/users/{userId}/apikeys/{id}"] = Load<ApiKey, ApiKeyResource>().AllowEveryone().WithRule(new UserMustMatchKeyOwnerRule());
        }
    }

    public sealed class ApiHarness : IDisposable
    {
        /// <summary>
        /// Because the store runs in memory, every harness starts empty and nothing outlives
        /// Dispose.
        /// </summary>
        public readonly IDocumentStore Store = Octopus.Server.DocumentStoreFactory.Initialize(new EmbeddableDocumentStore { RunInMemory = true });
        public readonly IMasterKeyEncryption Encryption = new MasterKeyEncryption(new byte[16]);
        readonly Autofac.IContainer container;
        readonly INancyEngine engine;
        /// <summary>
        /// The administrator is the first user stored, so this key belongs to users-1.
        /// </summary>
        public readonly string AdminKey;

        public ApiHarness(bool guestLoginEnabled = false)
        {
            // The harness never saves this settings file; it only carries the guest login switch
            // into the container.
            var webPortal = new WebPortalConfiguration(new XmlFileKeyValueStore("unsaved.config")) { GuestLoginEnabled = guestLoginEnabled };
            // The distribution status sits on an in-memory message store, so no machine is ever
            // reported as connected.
            container = WebHost.CreateContainer(Store, Encryption, new DistributionStatus(new SecureTcpServerDistributor(new InMemoryMessageStore())), webPortal);
            var bootstrapper = new OctopusBootstrapper(container);
            // Initialise must run before GetEngine, which returns the engine that Send uses for
            // every request.
            bootstrapper.Initialise();
            engine = bootstrapper.GetEngine();
            // Added last so the container is ready first; as the first user it gets users-1 and
            // apikeys-1.
            AdminKey = AddUser("admin", Permission.AdministerSystem);
        }

        /// <summary>
        /// A user in a team of their own whose role grants the permissions, restricted to the projects and environments given; gives back their API key.
        /// </summary>
        public string AddUser(string username, Permission permission, params string[] scopeIds)
        {
            // One session, so the user, role, team and key are written together by the single
            // SaveChanges.
            using (var session = Store.OpenSession())
            {
                var user = new User { Username = username, IsActive = true };
                var role = new UserRole { Name = username + "-role" };
                role.GrantedPermissions.Add(permission);
                // Storing assigns the ids, so it must come before the team reads user.Id and
                // role.Id.
                session.Store(user);
                session.Store(role);
                var team = new Team { Name = username + "-team" };
                team.MemberUserIds.Add(user.Id);
                team.UserRoleIds.Add(role.Id);
                // Ids are routed by prefix: "environments-1" joins the environment list, any other
                // id such as "projects-1" joins the project list. With no scope ids, neither list
                // gains an entry.
                foreach (var id in scopeIds) (id.StartsWith("environments-") ? team.EnvironmentIds : team.ProjectIds).Add(id);
                session.Store(team);
                // Created inside the session, before SaveChanges, so the key is saved with the
                // rest.
                var key = Authenticator.CreateApiKey(session, user.Id, "tests");
                session.SaveChanges();
                return key;
            }
        }

        /// <summary>
        /// Sends one request through the engine: adds the key header, encodes the body, splits the
        /// query off the path, then drains the response contents into a string.
        /// </summary>
        public Result Send(string method, string path, object body = null, string apiKey = null, IDictionary<string, IEnumerable<string>> headers = null)
        {
            headers = headers ?? new Dictionary<string, IEnumerable<string>>();
            // A given key overwrites any header of the same name that the caller passed.
            if (apiKey != null) headers[Authenticator.ApiKeyHeader] = new[] { apiKey };
            // A string body is sent as it is, so tests can post raw text; any other object is
            // serialized with Json.NET, and null sends an empty body.
            var bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body as string ?? Newtonsoft.Json.JsonConvert.SerializeObject(body));
            // For "/api/environments?skip=2" the query is "?skip=2" (with its question mark) and
            // the path is "/api/environments".
            var query = path.Contains("?") ? path.Substring(path.IndexOf('?')) : "";
            // The /octopus base path is why served links read "/octopus/api/..." where the mapper
            // produces "~/api/...".
            var url = new Url { Scheme = "http", HostName = "localhost", Port = 8080, BasePath = "/octopus", Path = path.Split('?')[0], Query = query };
            var context = engine.HandleRequest(new Request(method, url, RequestStream.FromStream(new MemoryStream(bytes), bytes.Length), headers));
            var contents = new MemoryStream();
            // Contents is a delegate that writes the body into the given stream; the body is only
            // readable after this call.
            context.Response.Contents(contents);
            return new Result(context.Response, Encoding.UTF8.GetString(contents.ToArray()));
        }

        /// <summary>
        /// Waits until every index has caught up with the documents stored.
        /// </summary>
        public void WaitForIndexing()
        {
            // Polls every 100 ms with no time limit until no index is stale, so queries that
            // follow see every stored document.
            while (Store.DatabaseCommands.GetStatistics().StaleIndexes.Length != 0)
                System.Threading.Thread.Sleep(100);
        }

        public void Dispose()
        {
            // The container is disposed before the store it was built over.
            container.Dispose();
            Store.Dispose();
        }
    }

    static class StoreExtensions
    {
        /// <summary>
        /// Gives a document the id it is stored under, as the store does.
        /// </summary>
        public static T WithId<T>(this T document, string id)
        {
            // Sets Id by reflection; T needs a public, settable Id property, and the method
            // returns the same instance so it can be chained.
            typeof(T).GetProperty("Id").SetValue(document, id);
            return document;
        }

        /// <summary>
        /// Stores all documents in one session and saves them with a single SaveChanges, without
        /// any API rules being applied.
        /// </summary>
        public static void Save(this IDocumentStore store, params object[] documents)
        {
            using (var session = store.OpenSession())
            {
                foreach (var document in documents) session.Store(document);
                session.SaveChanges();
            }
        }
    }

    public class Result
    {
        public Result(Response response, string body)
        {
            Response = response;
            Body = body;
        }

        public Response Response { get; private set; }
        public string Body { get; private set; }
        public HttpStatusCode Status { get { return Response.StatusCode; } }
        /// <summary>
        /// Parses Body again on every access and throws if the body is not JSON.
        /// </summary>
        public JToken Json { get { return JToken.Parse(Body); } }
    }
}
