/*
 * Holds a schema version number, keyed by one static id string.
 */
namespace Octopus.Platform.Documents.Model.Installation
{
    public class SchemaVersionStamp
    {
        public static string SingletonId = "schemaversionstamp-global";

        public int CurrentVersion { get; set; }
    }
}
