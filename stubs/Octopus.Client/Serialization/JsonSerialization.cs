// Stand-in for the HTTP API client library: JSON settings, with links resolved against a base path.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Client.Model;

namespace Octopus.Client.Serialization
{
    public static class JsonSerialization
    {
        public static JsonSerializerSettings GetDefaultSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                Converters = new List<JsonConverter> { new StringEnumConverter(), new HrefConverter() }
            };
        }
    }

    /// <summary>
    /// Writes each link of a LinkCollection with its "~" replaced by the base path, and reads links as they are.
    /// </summary>
    public class HrefConverter : JsonConverter
    {
        readonly Func<string> baseUrl;

        public HrefConverter()
            : this(() => "")
        {
        }

        public HrefConverter(Func<string> baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(LinkCollection).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var link in (LinkCollection)value)
            {
                writer.WritePropertyName(link.Key);
                writer.WriteValue(link.Value != null && link.Value.StartsWith("~", StringComparison.Ordinal) ? (baseUrl() ?? "").TrimEnd('/') + link.Value.Substring(1) : link.Value);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var links = new LinkCollection();
            foreach (var link in serializer.Deserialize<Dictionary<string, string>>(reader) ?? new Dictionary<string, string>())
                links.Add(link.Key, link.Value);
            return links;
        }
    }
}
