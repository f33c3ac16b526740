/*
 * Records a migration key with the UTC time it was applied. Both values are set once through the
 * constructor and cannot be changed afterwards.
 */
using System;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Installation
{
    public class AppliedMigration
    {
        /// <summary>
        /// The deserializer calls this constructor, which is how it fills the private setters.
        /// </summary>
        [JsonConstructor]
        public AppliedMigration(string key, DateTime appliedAtUtc)
        {
            Key = key;
            AppliedAtUtc = appliedAtUtc;
        }

        public string Key { get; private set; }

        public DateTime AppliedAtUtc { get; private set; }
    }
}
