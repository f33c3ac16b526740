/*
 * Runs one sequence of requests as the administrator: create, conditional load, paging, list all,
 * modify with its events, a delete refused because a machine refers to the environment, and a
 * delete accepted as a queued task. The steps depend on earlier ones. Paging needs all three
 * environments and finished indexing, the refusal needs the references index caught up, and the
 * background delete only takes effect when the test runs the queue itself.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Model;
using Raven.Client;
using Xunit;

namespace Octopus.Platform.Web.Tests
{
    public class ResponderTests
    {
        [Fact]
        public void CreateLoadListModifyAndDeleteOnBackground()
        {
            using (var api = new ApiHarness())
            {
                // The padded name checks that Name is trimmed on create.
                var created = api.Send("POST", "/api/environments", new { Name = "  Test  ", Description = "first", SortOrder = 2 }, api.AdminKey);
                Assert.True(HttpStatusCode.Created == created.Status, created.Body);
                var id = (string)created.Json["Id"];
                Assert.Equal("Test", (string)created.Json["Name"]);
                Assert.Equal("/octopus/api/environments/" + id, (string)created.Json["Links"]["Self"]);
                api.Send("POST", "/api/environments", new { Name = "Prod", SortOrder = 1 }, api.AdminKey);
                api.Send("POST", "/api/environments", new { Name = "Dev", SortOrder = 3 }, api.AdminKey);

                var loaded = api.Send("GET", "/api/environments/" + id, apiKey: api.AdminKey);
                Assert.Equal("first", (string)loaded.Json["Description"]);
                // Sending the ETag back in If-None-Match gets 304 with no body.
                var etag = loaded.Response.Headers["ETag"];
                var notModified = api.Send("GET", "/api/environments/" + id, apiKey: api.AdminKey, headers: new Dictionary<string, IEnumerable<string>> { { "If-None-Match", new[] { etag } } });
                Assert.Equal(HttpStatusCode.NotModified, notModified.Status);
                Assert.Equal(HttpStatusCode.NotFound, api.Send("GET", "/api/environments/environments-404", apiKey: api.AdminKey).Status);

                // Paging reads an index, so it must have caught up with all three environments.
                api.WaitForIndexing();
                // At skip 2 with two per page, only the third environment is left, and the
                // previous page starts at skip 0.
                var page = api.Send("GET", "/api/environments?skip=2", apiKey: api.AdminKey).Json;
                Assert.Equal(3, (int)page["TotalResults"]);
                Assert.Equal(2, (int)page["ItemsPerPage"]);
                Assert.Single(page["Items"]);
                Assert.Equal("/octopus/api/environments?skip=0", (string)page["Links"]["Page.Previous"]);
                Assert.Equal(3, api.Send("GET", "/api/environments/all", apiKey: api.AdminKey).Json.Count());

                var modified = api.Send("PUT", "/api/environments/" + id, new { Name = "Test 2", Description = "changed", SortOrder = 2 }, api.AdminKey);
                Assert.Equal(HttpStatusCode.OK, modified.Status);
                Assert.Equal("changed", (string)api.Send("GET", "/api/environments/" + id, apiKey: api.AdminKey).Json["Description"]);
                // Each create and modify records an event against the environment, and the query
                // waits until both are indexed.
                using (var session = api.Store.OpenSession())
                    Assert.Equal(new[] { "Created", "Modified" }, session.Query<Event>().Customize(q => q.WaitForNonStaleResults()).Where(e => e.EnvironmentId == id).ToList().Select(e => e.Category.ToString()).OrderBy(c => c));

                // Saved directly, so the API's rules never run for this machine.
                api.Store.Save(new Machine { Name = "web01", EnvironmentIds = { id } });
                // Waiting on ReferencedDocumentsIndex lets the delete below find the machine that
                // refers to the environment.
                using (var session = api.Store.OpenSession())
                    session.Query<ReferencedDocumentsIndex.Result, ReferencedDocumentsIndex>().Customize(q => q.WaitForNonStaleResults()).AsProjection<ReferencedDocumentsIndex.Result>().ToList();
                var vetoed = api.Send("DELETE", "/api/environments/" + id, apiKey: api.AdminKey);
                Assert.Equal(HttpStatusCode.BadRequest, vetoed.Status);
                // The refusal names the referencing machine.
                Assert.Contains("web01", vetoed.Body);

                var prod = api.Send("GET", "/api/environments/all", apiKey: api.AdminKey).Json.Single(e => (string)e["Name"] == "Prod");
                // Prod has no machine referring to it, so its delete is accepted.
                var accepted = api.Send("DELETE", "/api/environments/" + prod["Id"], apiKey: api.AdminKey);
                Assert.Equal(HttpStatusCode.Accepted, accepted.Status);
                // The accepted response is the queued task, named "Delete", not the environment.
                Assert.Equal("Delete", (string)accepted.Json["Name"]);
                // RunQueued reports how many queued tasks it ran; here that is the single delete.
                Assert.Equal(1, new DeleteTaskRunner(api.Store).RunQueued());
                Assert.Equal(HttpStatusCode.NotFound, api.Send("GET", "/api/environments/" + prod["Id"], apiKey: api.AdminKey).Status);
                using (var session = api.Store.OpenSession())
                    Assert.Equal(TaskState.Success, session.Load<ServerTask>((string)accepted.Json["Id"]).State);

                // Sent without a key; the route allows anonymous access and always answers
                // BadRequest.
                Assert.Equal(HttpStatusCode.BadRequest, api.Send("GET", "/api/unsupported").Status);
            }
        }
    }
}
