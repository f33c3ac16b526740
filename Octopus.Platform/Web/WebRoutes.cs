/*
 * Route templates for the server's API and web pages, held as string constants grouped into nested
 * static classes by resource, plus a builder for avatar URLs. Templates begin with "~" and use the
 * {id}, {/name} and {?a,b} tokens that UrlTemplate.Resolve fills in. The WebRoutes class at the
 * end exposes Api and Web again as nested subclasses, so the same constants are reachable as
 * WebRoutes.Api and WebRoutes.Web.
 */
namespace Octopus.Platform.Web.WebRoutes
{
    /// <summary>
    /// The route templates of the server's API; "~" stands for the server's base path.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Every API template is built from this root, so Tasks.Get is "~/api/tasks/{id}".
        /// </summary>
        const string Root = "~/api";

        public static class ActionTemplates { public const string Get = Root + "/actiontemplates/{id}"; public const string Usage = Root + "/actiontemplates/{id}/usage"; }
        /// <summary>
        /// {/id} drops out when there is no id value, leaving the collection path. With id 5 it
        /// resolves to "~/api/users/{userId}/apikeys/5", with userId filled too.
        /// </summary>
        public static class ApiKeys { public const string Template = Root + "/users/{userId}/apikeys{/id}"; }
        /// <summary>
        /// Index writes its query key by hand and fills only {uniqueId}, so a missing value leaves
        /// "?regarding=" with nothing after it.
        /// </summary>
        public static class Artifacts { public const string Get = Root + "/artifacts/{id}"; public const string GetContent = Root + "/artifacts/{id}/content"; public const string Index = Root + "/artifacts?regarding={uniqueId}"; }
        public static class BackupConfiguration { public const string Template = Root + "/backupconfiguration"; }
        public static class BuiltInRepositoryConfiguration { public const string Template = Root + "/repository/configuration"; }
        public static class Certificates { public const string Get = Root + "/certificates/{id}"; public const string PublicCer = Root + "/certificates/{id}/public-cer"; }
        public static class DashboardConfigurations { public const string Template = Root + "/dashboardconfiguration"; }
        /// <summary>
        /// Index and Report are the same template and differ only by constant name.
        /// </summary>
        public static class Defect { public const string Index = Root + "/releases/{id}/defects"; public const string Report = Root + "/releases/{id}/defects"; public const string Resolve = Root + "/releases/{id}/defects/resolve"; }
        public static class DeploymentProcesses { public const string Get = Root + "/deploymentprocesses/{id}"; public const string GetTemplate = Root + "/deploymentprocesses/{id}/template"; }
        public static class Deployments { public const string Get = Root + "/deployments/{id}"; }
        public static class Environments { public const string Get = Root + "/environments/{id}"; public const string GetMachines = Root + "/environments/{id}/machines"; }
        public static class Events { public const string Get = Root + "/events/{id}"; }
        public static class ExternalSecurityGroups { public const string Get = Root + "/externalgroups/{id}"; }
        public static class Feeds { public const string Get = Root + "/feeds/{id}"; }
        public static class Interruptions { public const string Get = Root + "/interruptions/{id}"; public const string Index = Root + "/interruptions?regarding={uniqueId}"; public const string Responsible = Root + "/interruptions/{id}/responsible"; public const string Submit = Root + "/interruptions/{id}/submit"; }
        public static class LibraryVariableSets { public const string Get = Root + "/libraryvariablesets/{id}"; }
        public static class Lifecycles { public const string Template = Root + "/lifecycles/{id}"; public const string Preview = Root + "/lifecycles/{id}/preview"; public const string Projects = Root + "/lifecycles/{id}/projects"; }
        public static class Machines { public const string Get = Root + "/machines/{id}"; public const string GetConnection = Root + "/machines/{id}/connection"; }
        public static class MaintenanceConfiguration { public const string Template = Root + "/maintenanceconfiguration"; }
        /// <summary>
        /// With only packageId and take set, Search resolves to
        /// ".../packages?packageId=...&amp;take=...". Names without a value are dropped from the
        /// query.
        /// </summary>
        public static class Packages { public const string Search = Root + "/feeds/{id}/packages{?packageId,partialMatch,includeMultipleVersions,includeNotes,includePreRelease,take,skip}"; public const string Versions = Root + "/feeds/{id}/packages/versions{?packageIds}"; public const string Notes = Root + "/feeds/{id}/packages/notes{?packageId,version}"; }
        public static class Progression { public const string Get = Root + "/progression/{id}"; }
        public static class ProjectGroups { public const string Get = Root + "/projectgroups/{id}"; public const string Projects = Root + "/projectgroups/{id}/projects"; }
        /// <summary>
        /// Both optional tokens drop out when absent. With only id 7 this is
        /// "~/api/projects/7/releases"; with version "1.0" and skip 30 it is
        /// "~/api/projects/7/releases/1.0?skip=30".
        /// </summary>
        public static class Projects { public const string Get = Root + "/projects/{id}"; public const string GetReleases = Root + "/projects/{id}/releases{/version}{?skip}"; public const string Logo = Root + "/projects/{id}/logo"; }
        public static class Releases { public const string Get = Root + "/releases/{id}"; public const string GetDeployments = Root + "/releases/{id}/deployments"; public const string DeploymentTemplate = Root + "/releases/{id}/deployments/template"; public const string Progression = Root + "/releases/{id}/progression"; public const string SnapshotVariables = Root + "/releases/{id}/snapshot-variables"; }
        public static class SmtpConfiguration { public const string Template = Root + "/smtpconfiguration"; }
        /// <summary>
        /// Rerun puts the id after the action, unlike Cancel and the other task routes.
        /// </summary>
        public static class Tasks { public const string Get = Root + "/tasks/{id}"; public const string Index = Root + "/tasks?regarding={uniqueId}"; public const string Raw = Root + "/tasks/{id}/raw"; public const string Rerun = Root + "/tasks/rerun/{id}"; public const string Cancel = Root + "/tasks/{id}/cancel"; public const string QueuedBehind = Root + "/tasks/{id}/queued-behind"; public const string Details = Root + "/tasks/{id}/details"; }
        public static class Teams { public const string Get = Root + "/teams/{id}"; }
        public static class UserRoles { public const string Get = Root + "/userroles/{id}"; }
        public static class Users { public const string Get = Root + "/users/{id}"; public const string GetInvitation = Root + "/users/invitations/{id}"; public const string Permissions = Root + "/users/{id}/permissions"; }
        public static class Variables { public const string Get = Root + "/variables/{id}"; }
    }

    /// <summary>
    /// The route templates of the server's web pages.
    /// </summary>
    public class Web
    {
        /// <summary>
        /// Page routes put the path after "#", in the URL fragment, under "~/app".
        /// </summary>
        public static class Deployments { public const string Show = "~/app#/deployments/{id}"; }
        public static class Releases { public const string Show = "~/app#/releases/{id}"; }
        public static class Projects { public const string Show = "~/app#/projects/{id}"; }
        public static class Tasks { public const string Show = "~/app#/tasks/{id}"; }
        /// <summary>
        /// Filled from invitationCode rather than id.
        /// </summary>
        public static class Users { public const string Register = "~/app#/users/register/{invitationCode}"; }
    }

    /// <summary>
    /// Addresses outside the server.
    /// </summary>
    public class External
    {
        public static class Users
        {
            /// <summary>
            /// Hashes the trimmed, lower-cased address with MD5 and writes the 16 bytes as 32
            /// lower-case hex digits, the form the Gravatar service looks up. The d=blank parameter
            /// asks for a blank image when no avatar exists. A null address throws.
            /// </summary>
            public static string Gravatar(string emailAddress)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(emailAddress.Trim().ToLowerInvariant()));
                    return "https://www.gravatar.com/avatar/" + System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + "?d=blank";
                }
            }
        }
    }

    /// <summary>
    /// All routes under one name, for code outside the web namespace.
    /// </summary>
    public static class WebRoutes
    {
        /// <summary>
        /// global:: starts the lookup at the root namespace, so the base is the outer Api class and
        /// not this nested one.
        /// </summary>
        public class Api : global::Octopus.Platform.Web.WebRoutes.Api { }

        public class Web : global::Octopus.Platform.Web.WebRoutes.Web { }
    }
}
