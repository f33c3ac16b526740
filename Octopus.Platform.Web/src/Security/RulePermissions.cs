/*
 * Holds a project id, an environment id and the permissions to check against them, all set once in
 * the constructor and only read afterwards.
 */
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Web.Security
{
    public class RulePermissions
    {
        private readonly string projectId;
        private readonly string environmentId;
        private readonly Permission[] permissions;

        public RulePermissions(string projectId, string environmentId, Permission[] permissions)
        {
            this.projectId = projectId;
            this.environmentId = environmentId;
            // The array is stored as given, so later changes the caller makes to it show through
            // Permissions.
            this.permissions = permissions;
        }

        public string ProjectId
        {
            get { return projectId; }
        }

        public string EnvironmentId
        {
            get { return environmentId; }
        }

        public Permission[] Permissions
        {
            get { return permissions; }
        }
    }
}
