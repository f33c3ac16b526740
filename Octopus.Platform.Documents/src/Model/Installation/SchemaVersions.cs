/*
 * Keeps the list of database migrations already applied, as one document under a fixed id.
 */
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Model.Installation
{
    public class SchemaVersions
    {
        public SchemaVersions()
        {
            AppliedMigrations = new List<AppliedMigration>();
        }

        public List<AppliedMigration> AppliedMigrations { get; set; }

        public static string SingletonId = "schemaversions-global";

    }

}
