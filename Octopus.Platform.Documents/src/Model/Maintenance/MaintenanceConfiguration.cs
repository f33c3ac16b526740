/*
 * Holds a single maintenance mode flag, stored under the fixed id in SingletonId.
 */
namespace Octopus.Platform.Documents.Model.Maintenance
{
    public class MaintenanceConfiguration
    {
        public bool IsInMaintenanceMode { get; set; }

        public MaintenanceConfiguration()
        {
      
        }

        public static string SingletonId = "maintenance";
    }
}
