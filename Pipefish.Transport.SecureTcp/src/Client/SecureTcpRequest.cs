/*
 * Describes one outgoing request: method, target URI, server-certificate check, body stream and
 * headers. The convenience constructors turn text, JSON objects, byte arrays or no body into a
 * MemoryStream. They also turn an expected thumbprint into a validation delegate, and then
 * delegate to the stream constructor, which fills in Content-Length.
 */
using System;
using System.IO;
using System.Text;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Client
{
    public class SecureTcpRequest
    {
        private readonly Method method;
        private readonly Uri uri;
        private readonly ServerCertificateValidation validation;
        private readonly Stream content;
        private readonly RequestHeaders headers;

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, Stream content) :
            this(method, uri, CreateValidation(serverThumbprint), content)
        {
        }
        
        public SecureTcpRequest(Method method, Uri uri, ServerCertificateValidation validation, Stream content)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            if (validation == null) throw new ArgumentNullException("validation");
            if (content == null) throw new ArgumentNullException("content");
            
            this.method = method;
            this.uri = uri;
            this.validation = validation;
            this.content = content;
            headers = new RequestHeaders();
            // Reading Length needs a seekable stream; a zero-length body leaves Content-Length
            // unset.
            if (content.Length != 0)
            {
                headers.ContentLength = content.Length;
            }
        }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, byte[] contentBytes) :
            this(method, uri, serverThumbprint, new MemoryStream(contentBytes))
        {
        }

        /// <summary>
        /// The text is encoded as UTF-8. This body runs after the chained constructors, so the
        /// headers already exist.
        /// </summary>
        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, string contentText) :
            this(method, uri, serverThumbprint, Encoding.UTF8.GetBytes(contentText))
        {
            headers.ContentType = "text/plain";
        }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint) :
            this(method, uri, serverThumbprint, new byte[0])
        {
        }

        /// <summary>
        /// The object goes through JSON, a string, UTF-8 bytes and a MemoryStream. The string
        /// constructor first sets text/plain, which this body then replaces with application/json.
        /// </summary>
        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, object contentJson) :
            this(method, uri, serverThumbprint, Json.Serialize(contentJson))
        {
            headers.ContentType = "application/json";
        }

        public Method Method
        {
            get { return method; }
        }

        public Uri Uri
        {
            get { return uri; }
        }

        public ServerCertificateValidation CertificateValidation
        {
            get { return validation; }
        }

        public RequestHeaders Headers
        {
            get { return headers; }
        }

        public Stream Content
        {
            get { return content; }
        }

        /// <summary>
        /// Builds the delegate used by the thumbprint constructors; string equality here is ordinal
        /// and case-sensitive.
        /// </summary>
        private static ServerCertificateValidation CreateValidation(string expectedThumbprint)
        {
            return provided =>
            {
                if (provided.Thumbprint == expectedThumbprint)
                {
                    Diagnostics.Log.Debug("Server certificate is valid.");
                    return AuthorizationResult.Authorized;
                }

                // The mismatch text is returned in the AuthorizationResult, so SecureTcpClient can
                // put it into the PipefishException message.
                var reason = "The remote machine was expected to supply a certificate with thumbprint: " +
                             expectedThumbprint + "; instead the machine provided: " + provided.Thumbprint + ".";
                Diagnostics.Log.Error(null, reason);
                return AuthorizationResult.Failed(reason);
            };
        }
    }
}
