/*
 * Stores one user's dashboard choice as lists of included project and environment ids, both
 * starting empty, under an id built from the user id.
 */
using Octopus.Platform.Model;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Dashboards
{
    public class DashboardConfiguration
    {
        public DashboardConfiguration()
        {
            IncludedEnvironmentIds = new ReferenceCollection();
            IncludedProjectIds = new ReferenceCollection();
        }

        public string Id { get; set; }

        public ReferenceCollection IncludedProjectIds { get; private set; }
        public ReferenceCollection IncludedEnvironmentIds { get; private set; }

        public static string GetIdForUser(string userId)
        {
            // Example: user "users-1" gives "DashboardConfiguration-users-1".
            return "DashboardConfiguration-" + userId;
        }
    }
}
