/*
 * Drives a running server over HTTP and through the client library to check user registration,
 * API-key authentication, guest read access, and the environment endpoints from creation to
 * deletion. Each test starts a fresh TestInstance and a ServerHost over its record, then talks to
 * the instance's listen prefix. The Send helpers attach an optional API key and JSON body and
 * return the status code even when the server replies with an error, so tests can assert on 4xx
 * codes directly. ApiKeyFor reads the user from the host's document store and mints a key there,
 * so it can only run after that user exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Security.Permissions;
using Octopus.Server.Web;
using Octopus.Shared.Configuration;
using Xunit;

namespace Octopus.Server.Tests
{
    public class WebApiTests
    {
        /// <summary>
        /// Returns the status instead of throwing on error replies: a WebException that carries a
        /// response is caught, and that response is read like a success. An exception without a
        /// response still propagates. json is null for an empty body and otherwise the parsed JSON;
        /// headers gives callers the ETag and Location values.
        /// </summary>
        static HttpStatusCode Send(string method, string url, object body, string apiKey, out JToken json, out WebHeaderCollection headers, string ifNoneMatch = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // The header is set only when a key is given, so passing null sends an unauthenticated
            // request, as the Unauthorized checks need.
            if (apiKey != null) request.Headers[Authenticator.ApiKeyHeader] = apiKey;
            // Lets a caller replay the ETag from an earlier response to get NotModified.
            if (ifNoneMatch != null) request.Headers["If-None-Match"] = ifNoneMatch;
            if (body != null)
            {
                // Json.NET serializes the body, so new { Name = "Test" } is sent as
                // {"Name":"Test"}. The request stream is written only when there is a body, so GET
                // and DELETE send none.
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) when (error.Response != null) { response = (HttpWebResponse)error.Response; }
            using (response)
            {
                var text = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // An empty body, as on a NotModified reply, yields null rather than a parse error.
                json = text.Length == 0 ? null : JToken.Parse(text);
                headers = response.Headers;
                return response.StatusCode;
            }
        }

        /// <summary>
        /// Same request, for callers that don't need the response headers.
        /// </summary>
        static HttpStatusCode Send(string method, string url, object body, string apiKey, out JToken json)
        {
            WebHeaderCollection headers;
            return Send(method, url, body, apiKey, out json, out headers);
        }

        /// <summary>
        /// Waiting for non-stale results lets a user stored moments earlier be found; Single throws
        /// unless exactly one user has that exact name. The key is saved in the same session before
        /// it is returned, so the next request can authenticate with it.
        /// </summary>
        static string ApiKeyFor(ServerHost host, string username)
        {
            using (var session = host.DocumentStore.OpenSession())
            {
                var user = session.Query<User>().Customize(q => q.WaitForNonStaleResultsAsOfNow()).Single(u => u.Username == username);
                var key = Authenticator.CreateApiKey(session, user.Id, "tests");
                session.SaveChanges();
                return key;
            }
        }

        [Fact]
        public void RegisteredUsersAreStoredOnceAndTheirApiKeysAuthenticate()
        {
            using (var instance = new TestInstance())
            using (var host = new ServerHost(instance.Record).Start())
            {
                var repository = new OctopusRepository(new OctopusServerEndpoint(instance.ListenPrefix));
                var admin = repository.Users.Register(new RegisterCommand { Username = "admin", Password = "secret", IsActive = true });
                Assert.Equal("admin", admin.Username);
                using (var session = host.DocumentStore.OpenSession())
                {
                    var stored = session.Load<User>(admin.Id);
                    // The stored hash starts with a fixed prefix and does not contain the plain
                    // password.
                    Assert.StartsWith("10000$", stored.PasswordHashed);
                    Assert.DoesNotContain("secret", stored.PasswordHashed);
                }

                var key = ApiKeyFor(host, "admin");
                JToken json;
                Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", instance.ListenPrefix + "api/users/register", new { Username = "ann", Password = "pw", IsActive = true }, null, out json));
                Assert.Equal(HttpStatusCode.BadRequest, Send("POST", instance.ListenPrefix + "api/users/register", new { Username = "ann", IsActive = true }, key, out json));
                Assert.Equal(HttpStatusCode.Created, Send("POST", instance.ListenPrefix + "api/users/register", new { Username = "ann", Password = "pw", IsActive = true }, key, out json));
                // "ANN" collides with the earlier "ann", so the duplicate-name check ignores case
                // and answers 400 with the name as sent.
                var again = Assert.Throws<OctopusException>(() => new OctopusRepository(new OctopusServerEndpoint(instance.ListenPrefix, key)).Users.Register(new RegisterCommand { Username = "ANN", Password = "pw" }));
                Assert.Equal(400, again.StatusCode);
                Assert.True(again.Message.Contains("A user named 'ANN' already exists"), again.Message);
            }
        }

        [Fact]
        public void WithGuestLoginTheStartStoresTheGuestWhoMayReadWithoutAKeyButNotChange()
        {
            using (var instance = new TestInstance())
            {
                // Guest login is written into the instance's configuration file before the host
                // starts, so the server sees it at start.
                var settings = new XmlFileKeyValueStore(instance.Record.ConfigurationFilePath);
                // The object is built only for the side effect of its setter on settings; Save
                // then writes the file.
                new WebPortalConfiguration(settings) { GuestLoginEnabled = true };
                settings.Save();
                using (var host = new ServerHost(instance.Record).Start())
                {
                    JToken json;
                    Assert.Equal(HttpStatusCode.Created, Send("POST", instance.ListenPrefix + "api/users/register", new { Username = "admin", Password = "secret", IsActive = true }, null, out json));
                    // Without any key, a GET of environments succeeds but a POST is Unauthorized.
                    Assert.Equal(HttpStatusCode.OK, Send("GET", instance.ListenPrefix + "api/environments", null, null, out json));
                    Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", instance.ListenPrefix + "api/environments", new { Name = "Test" }, null, out json));
                }
            }
        }

        [Fact]
        public void TheReadmeExampleServesEachOperationEndToEnd()
        {
            using (var instance = new TestInstance())
            using (var host = new ServerHost(instance.Record).Start())
            {
                var url = instance.ListenPrefix + "api/environments";
                var admin = new OctopusRepository(new OctopusServerEndpoint(instance.ListenPrefix)).Users.Register(new RegisterCommand { Username = "admin", Password = "secret", IsActive = true });
                var key = ApiKeyFor(host, "admin");
                JToken json;
                WebHeaderCollection headers;

                Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", url, new { Name = "Test" }, null, out json));
                // A body without Name is rejected with the message as the first entry of Errors.
                Assert.Equal(HttpStatusCode.BadRequest, Send("POST", url, new { Description = "no name" }, key, out json));
                Assert.Equal("Please give the environment a name.", (string)json["Errors"][0]);
                Assert.Equal(HttpStatusCode.Created, Send("POST", url, new { Name = "Test" }, key, out json));
                // The Id from the Created reply addresses the environment in every later call.
                var id = (string)json["Id"];

                Assert.Equal(HttpStatusCode.OK, Send("GET", url + "/" + id, null, key, out json, out headers));
                // The second GET sends back the first reply's ETag, and because the resource is
                // unchanged the server answers NotModified.
                Assert.Equal(HttpStatusCode.NotModified, Send("GET", url + "/" + id, null, key, out json, out headers, headers["ETag"]));
                Assert.Equal(HttpStatusCode.OK, Send("PUT", url + "/" + id, new { Name = "Staging" }, key, out json));
                // LastModifiedBy is the id of the user whose key made the PUT, both in the PUT
                // reply and in a later GET.
                Assert.Equal(admin.Id, (string)json["LastModifiedBy"]);
                Assert.Equal(HttpStatusCode.OK, Send("GET", url + "/" + id, null, key, out json));
                Assert.Equal(admin.Id, (string)json["LastModifiedBy"]);
                // LastModifiedOn must lie within one minute of the test's clock.
                Assert.True(DateTimeOffset.UtcNow - (DateTimeOffset)json["LastModifiedOn"] < TimeSpan.FromMinutes(1));
                // The list reads from an index, so the test waits for indexing before expecting
                // the renamed item and TotalResults of 1.
                TestInstance.WaitForIndexing(host.DocumentStore);
                Assert.Equal(HttpStatusCode.OK, Send("GET", url, null, key, out json));
                Assert.Equal("Staging", (string)json["Items"][0]["Name"]);
                Assert.Equal(1, (int)json["TotalResults"]);

                using (var session = host.DocumentStore.OpenSession())
                {
                    // The viewer is stored straight into the document store with no password. Its
                    // key can read the environment, but DELETE gives Forbidden, whereas keyless
                    // writes give Unauthorized.
                    var viewer = new User { Username = "viewer", IsActive = true };
                    session.Store(viewer);
                    session.SaveChanges();
                }
                var viewerKey = ApiKeyFor(host, "viewer");
                Assert.Equal(HttpStatusCode.OK, Send("GET", url + "/" + id, null, viewerKey, out json));
                Assert.Equal(HttpStatusCode.Forbidden, Send("DELETE", url + "/" + id, null, viewerKey, out json));

                // Deletion is queued: the reply is Accepted, and the task Id in its body ends the
                // Location header's path.
                Assert.Equal(HttpStatusCode.Accepted, Send("DELETE", url + "/" + id, null, key, out json, out headers));
                Assert.EndsWith("/api/tasks/" + json["Id"], headers["Location"]);
                var gone = HttpStatusCode.OK;
                // Polls up to 150 times, 200 ms apart (about 30 seconds), stopping at the first
                // NotFound. If the task never finishes, the assert below fails with the last
                // status seen.
                for (var i = 0; i < 150 && gone != HttpStatusCode.NotFound; i++)
                {
                    Thread.Sleep(200);
                    gone = Send("GET", url + "/" + id, null, key, out json);
                }
                Assert.Equal(HttpStatusCode.NotFound, gone);
            }
        }
    }
}
