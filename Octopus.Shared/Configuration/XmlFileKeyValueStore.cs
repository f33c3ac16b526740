using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Octopus.Shared.Configuration
{
    public interface IKeyValueStore
    {
        string Get(string name);
        TValue Get<TValue>(string name, TValue defaultValue = default(TValue));
        void Set(string name, object value);
        void Save();
    }

    /// <summary>
    /// Settings kept as &lt;set key="name"&gt;value&lt;/set&gt; elements under the root element of an XML file.
    /// </summary>
    public class XmlFileKeyValueStore : IKeyValueStore
    {
        readonly string file;
        readonly SortedDictionary<string, string> settings = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public XmlFileKeyValueStore(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            foreach (var element in XDocument.Load(file).Root.Elements("set"))
                settings[(string)element.Attribute("key")] = element.Value;
        }

        public string Get(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : null;
        }

        public TValue Get<TValue>(string name, TValue defaultValue = default(TValue))
        {
            var value = Get(name);
            if (string.IsNullOrEmpty(value)) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(TValue)) ?? typeof(TValue);
            if (type == typeof(byte[])) return (TValue)(object)Convert.FromBase64String(value);
            return (TValue)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }

        public void Set(string name, object value)
        {
            if (value == null) settings.Remove(name);
            else settings[name] = value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            new XDocument(new XElement("octopus-settings",
                settings.Select(s => new XElement("set", new XAttribute("key", s.Key), s.Value)))).Save(file);
        }
    }
}
