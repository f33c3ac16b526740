// Stand-in for the HTTP API client library: the repository calls the tools make, over HTTP with
// the API's JSON.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Octopus.Client.Model;
using Octopus.Client.Serialization;

namespace Octopus.Client
{
    public class OctopusServerEndpoint
    {
        public OctopusServerEndpoint(string octopusServerAddress, string apiKey = null)
        {
            OctopusServer = new Uri(octopusServerAddress.Split(',', ';')[0].TrimEnd('/') + "/");
            ApiKey = apiKey;
        }

        public Uri OctopusServer { get; private set; }
        public string ApiKey { get; private set; }
    }

    public class OctopusClient
    {
        readonly OctopusServerEndpoint endpoint;
        RootResource rootDocument;

        public OctopusClient(OctopusServerEndpoint endpoint)
        {
            this.endpoint = endpoint;
        }

        public RootResource RootDocument
        {
            get { return rootDocument ?? (rootDocument = Send<RootResource>("GET", "api", null)); }
        }

        /// <summary>
        /// The real client offers typed calls such as Get, Create, Post, Put and Delete; this stub
        /// has only this one call, which takes a raw HTTP method name and a path.
        /// </summary>
        public TResponse Send<TResponse>(string method, string path, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(endpoint.OctopusServer, path));
            request.Method = method;
            request.Accept = "application/json";
            if (endpoint.ApiKey != null) request.Headers["X-Octopus-ApiKey"] = endpoint.ApiKey;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, JsonSerialization.GetDefaultSerializerSettings()));
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return JsonConvert.DeserializeObject<TResponse>(reader.ReadToEnd(), JsonSerialization.GetDefaultSerializerSettings());
            }
            catch (WebException error)
            {
                var response = error.Response as HttpWebResponse;
                if (response == null) throw;
                using (var reader = new StreamReader(response.GetResponseStream()))
                    throw new OctopusException((int)response.StatusCode, reader.ReadToEnd());
            }
        }
    }

    public class OctopusException : Exception
    {
        public OctopusException(int statusCode, string message)
            : base("The server answered " + statusCode + ": " + message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    public class UserRepository
    {
        readonly OctopusClient client;

        public UserRepository(OctopusClient client)
        {
            this.client = client;
        }

        public UserResource Register(RegisterCommand command)
        {
            return client.Send<UserResource>("POST", "api/users/register", command);
        }
    }

    /// <summary>
    /// Only Client and Users are exposed here, unlike the real OctopusRepository, which also has
    /// repositories for environments, projects, machines and other resources.
    /// </summary>
    public class OctopusRepository
    {
        public OctopusRepository(OctopusServerEndpoint endpoint)
        {
            Client = new OctopusClient(endpoint);
            Users = new UserRepository(Client);
        }

        public OctopusClient Client { get; private set; }
        public UserRepository Users { get; private set; }
    }
}
