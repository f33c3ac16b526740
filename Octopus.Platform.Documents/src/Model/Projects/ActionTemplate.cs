/*
 * Defines a named, versioned step template with an action type, property values and a parameter
 * list. The name must be unique ignoring case, and a clash reports the message given on the
 * property.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Util;
using Raven.Client.UniqueConstraints;
using Raven.Imports.Newtonsoft.Json;
using Raven.Imports.Newtonsoft.Json.Serialization;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class ActionTemplate : IDocument
    {
        /// <summary>
        /// Both collections are created once and have no setters. ObjectCreationHandling.Reuse
        /// makes the deserializer fill these existing instances instead of assigning new ones.
        /// </summary>
        readonly PropertiesDictionary properties = new PropertiesDictionary();
        readonly List<ActionTemplateParameter> parameters = new List<ActionTemplateParameter>();

        public ActionTemplate() { }

        /// <summary>
        /// The deserializer uses this constructor and passes in the stored name.
        /// </summary>
        [JsonConstructor]
        public ActionTemplate(string name)
        {
            Name = name;
        }

        public string Id { get; protected set; }

        [UniqueConstraint(CaseInsensitive = true)]
        [UniqueConstraintMessage("A step template named '{0}' already exists. Please choose a different name.")]
        public string Name { get; set; }
        public string Description { get; set; }
        public int Version { get; set; }

        public string ActionType { get; set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public PropertiesDictionary Properties { get { return properties; } }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public List<ActionTemplateParameter> Parameters { get { return parameters; } }
    }
}
