/*
 * Lists the two source kinds the migration wizard can start from.
 */
namespace Octopus.Tools.OctopusConfiguration.MigrateWizard
{
    public enum MigrationSource
    {
        Octopus16,
        DeploymentManager
    }
}
