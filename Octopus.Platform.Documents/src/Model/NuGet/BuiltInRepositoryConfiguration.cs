/*
 * Stores one optional time span used for cleaning up unreleased packages. The record lives under
 * the fixed id in SingletonId.
 */
using System;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.NuGet
{
    public class BuiltInRepositoryConfiguration
    {
        public string Id { get; set; }
        
        public TimeSpan? DeleteUnreleasedPackagesAfter { get; set; }

        public BuiltInRepositoryConfiguration()
        {
            
        }

        public static string SingletonId = "builtinrepositoryconfigurations-single";
    }
}
