/*
 * Describes one input of a step template: its name, label, help text, default value and free-form
 * display settings.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Util;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class ActionTemplateParameter
    {
        [JsonConstructor]
        public ActionTemplateParameter(string name)
        {
            Name = name;
            // Display setting keys match regardless of case. Assigning a new dictionary through
            // the setter replaces this comparer with the new dictionary's own.
            DisplaySettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
        public string DefaultValue { get; set; }
        public IDictionary<string, string> DisplaySettings { get; set; }
    }
}
