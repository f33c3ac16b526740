/*
 * Json.NET serializer built per request. It copies the default serialization settings, swaps their
 * HrefConverter for one bound to the current request's base path, and passes the result to Nancy's
 * JsonNetSerializer base. Links in serialized resources therefore resolve against the URL this
 * request arrived on.
 */
using System.Linq;
using Nancy;
using Nancy.Serialization.JsonNet;
using Newtonsoft.Json;
using Octopus.Client.Serialization;

namespace Octopus.Platform.Web.Json
{
    public sealed class OctopusJsonNetSerializer : JsonNetSerializer
    {
        public OctopusJsonNetSerializer(NancyContext context) : base(JsonSerializer.Create(ConfigureSerializationSettings(context)))
        {
        }

        private static JsonSerializerSettings ConfigureSerializationSettings(NancyContext currentRequest)
        {
            var settings = JsonSerialization.GetDefaultSerializerSettings();

            //We need to resolve links on a per request basis so that we can generate the correct
            //base URI.  E.g, Octopus can be run under a named virtual application.
            var hrefConverter = settings.Converters.OfType<HrefConverter>().FirstOrDefault();
            // Link resolution depends on this converter, so settings without it are treated as a
            // configuration error rather than silently serializing unresolved links.
            if (hrefConverter == null) throw new System.Exception("Couldn't find the HrefConverter in the list of JsonConverters");
            settings.Converters.Remove(hrefConverter);
            // The base path is captured once when the serializer is constructed, so a serializer
            // must not be reused for a different request.
            settings.Converters.Add(new HrefConverter(new BaseUrlResolver(currentRequest.Request.Url.BasePath).GetBaseUrl));

            return settings;
        }

        /// <summary>
        /// Wraps a fixed base path so that its GetBaseUrl method can be passed to HrefConverter as
        /// the delegate.
        /// </summary>
        public class BaseUrlResolver
        {
            private readonly string basePath;

            public BaseUrlResolver(string basePath)
            {
                this.basePath = basePath;
            }

            public string GetBaseUrl()
            {
                return this.basePath;
            }
        }
    }
}
