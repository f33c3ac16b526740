/*
 * Covers access control at each level. Requests with no key, with too weak a permission, or as a
 * guest trying to change data are refused. Scoped permissions narrow interruptions to projects and
 * machines to environments, and an API key loads only under the user who owns it. The last test
 * builds an OctopusPrincipal by hand from one team and one role, and checks its team, permission
 * and restriction answers without a harness.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Security;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Security;
using Xunit;

namespace Octopus.Platform.Web.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void RequestsAreRefusedWithoutAKeyWithoutThePermissionAndAsGuestWhenChanging()
        {
            // With guest login enabled, a request without a key acts as the guest user saved
            // below.
            using (var api = new ApiHarness(guestLoginEnabled: true))
            {
                api.Store.Save(new User { Username = "guest", IsActive = true }.WithId("users-guest"));
                var viewer = api.AddUser("viewer", Permission.VariableView);

                // A separate harness without guest login refuses a keyless request with 401.
                Assert.Equal(HttpStatusCode.Unauthorized, new ApiHarness().Send("GET", "/api/environments").Status);
                // VariableView does not let the viewer create, but the open route lets everyone
                // create.
                Assert.Equal(HttpStatusCode.Forbidden, api.Send("POST", "/api/environments", new { Name = "x" }, viewer).Status);
                Assert.Equal(HttpStatusCode.Created, api.Send("POST", "/api/environments/open", new { Name = "x" }, viewer).Status);
                Assert.Equal(HttpStatusCode.OK, api.Send("GET", "/api/environments").Status);
                var guest = api.Send("POST", "/api/environments/open", new { Name = "y" });
                // The guest may read but not change anything, and the refusal says so.
                Assert.Equal(HttpStatusCode.Unauthorized, guest.Status);
                Assert.Contains("guest", guest.Body);
            }
        }

        [Fact]
        public void ScopedPermissionsNarrowQueriesToTheGrantedProjects()
        {
            using (var api = new ApiHarness())
            {
                var one = new Interruption { Title = "one", ProjectId = "projects-1", EnvironmentId = "environments-1" };
                var two = new Interruption { Title = "two", ProjectId = "projects-2", EnvironmentId = "environments-1" };
                api.Store.Save(one, two);
                // Only projects-1 is in scope, so the restricted user should see interruption
                // "one" and not "two".
                var restricted = api.AddUser("restricted", Permission.InterruptionViewSubmit, "projects-1");
                // The interruptions index must include both documents before the queries below.
                api.WaitForIndexing();

                var seen = api.Send("GET", "/api/interruptions", apiKey: restricted).Json["Items"];
                Assert.Equal(new[] { "one" }, seen.Select(i => (string)i["Title"]));
                Assert.Equal(2, api.Send("GET", "/api/interruptions", apiKey: api.AdminKey).Json["Items"].Count());
                // Without InterruptionViewSubmit the whole request is refused, rather than
                // answered with an empty list.
                Assert.Equal(HttpStatusCode.Forbidden, api.Send("GET", "/api/interruptions", apiKey: api.AddUser("nobody", Permission.VariableView)).Status);
            }
        }

        [Fact]
        public void MachinesAreListedOnlyInTheEnvironmentsOfARestrictedUser()
        {
            using (var api = new ApiHarness())
            {
                var web = new Machine { Name = "web" };
                web.EnvironmentIds.Add("environments-1");
                var database = new Machine { Name = "database" };
                database.EnvironmentIds.Add("environments-2");
                api.Store.Save(web, database);
                // Only environments-1 is in scope, so only "web" should be listed.
                var restricted = api.AddUser("restricted", Permission.VariableView, "environments-1");
                api.WaitForIndexing();

                Assert.Equal(new[] { "web" }, api.Send("GET", "/api/machines", apiKey: restricted).Json["Items"].Select(m => (string)m["Name"]));
                Assert.Equal(2, api.Send("GET", "/api/machines", apiKey: api.AdminKey).Json["Items"].Count());
            }
        }

        [Fact]
        public void AnApiKeyLoadsOnlyUnderItsOwner()
        {
            using (var api = new ApiHarness())
            {
                api.AddUser("ann", Permission.VariableView);
                // The administrator is users-1 with the key apikeys-1.
                Assert.Equal(HttpStatusCode.OK, api.Send("GET", "/api/users/users-1/apikeys/apikeys-1", apiKey: api.AdminKey).Status);
                // The path names ann (users-2), but apikeys-1 belongs to the administrator, so the
                // owner rule refuses it.
                var vetoed = api.Send("GET", "/api/users/users-2/apikeys/apikeys-1", apiKey: api.AdminKey);
                Assert.Contains("The key is not owned by the specified user.", vetoed.Body);
            }
        }

        [Fact]
        public void ThePrincipalAnswersTeamAndPermissionQuestions()
        {
            var team = new Team { Name = "Devs" }.WithId("teams-1");
            team.MemberUserIds.Add("users-1");
            team.UserRoleIds.Add("userroles-1");
            team.ProjectIds.Add("projects-1");
            var role = new UserRole { Name = "Viewer" }.WithId("userroles-1");
            role.GrantedPermissions.Add(Permission.VariableView);
            var principal = OctopusPrincipal.CreateFrom(new User { Username = "dev", IsActive = true }.WithId("users-1"), new[] { "teams-1" }, null,
                new PermissionSet(new[] { team }, new[] { role }), "API key");

            Assert.True(principal.IsInTeam("teams-1"));
            // A null list of teams counts as no team.
            Assert.False(principal.IsInAnyTeam(null));
            // The team limits projects only, so an environment id passed alongside does not
            // matter.
            Assert.True(principal.IsAuthorizedFor(Permission.VariableView, "projects-1", "environments-3"));
            Assert.False(principal.IsAuthorizedFor(Permission.VariableView, "projects-2"));
            Assert.True(principal.IsAuthorizedFor(Permission.VariableView, "projects-*"));
            // Lists the caller's teams whose roles grant the permission for the given project.
            Assert.Equal(new[] { "teams-1" }, principal.SuggestTeams(Permission.VariableView, "projects-1"));
            // The restrictions for a permission give the ids of each scope type; here "project"
            // yields projects-1.
            Assert.Equal(new[] { "projects-1" }, principal.GetRestrictions(Permission.VariableView).Single().For("project"));
            Assert.False(principal.IsOctopusAdministrator());
            // The Verify methods throw OctopusSecurityException where the matching question would
            // answer false.
            Assert.Throws<OctopusSecurityException>(() => principal.VerifyIsOctopusAdministrator());
            var denied = Assert.Throws<OctopusSecurityException>(() => principal.VerifyAuthorizedFor(Permission.VariableEdit, "projects-1"));
            // The refusal names the permission that was missing.
            Assert.Contains("VariableEdit", denied.Message);

            // A project's variables are checked against the project that owns them.
            Assert.NotNull(VariablePermissions.StartPermissionCheck(Permission.VariableView, new Project().WithId("projects-1"), principal, new List<Machine>()));
            // A project outside the team's projects is refused with a thrown exception.
            Assert.Throws<OctopusSecurityException>(() => VariablePermissions.StartPermissionCheck(Permission.VariableView, new Project().WithId("projects-2"), principal, new List<Machine>()));
        }
    }
}
