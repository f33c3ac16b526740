/*
 * Holds the status, status text, headers and fully buffered body bytes of a parsed response.
 * Extension methods decode the body as UTF-8 text or as JSON.
 */
using System;
using System.Text;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Client
{
    public class SecureTcpResponse
    {
        private readonly StatusCode statusCode;
        private readonly string statusText;
        private readonly ResponseHeaders headers;
        private readonly byte[] contentBytes;

        /// <summary>
        /// Rejects null text, headers or body, so the read helpers can decode ContentBytes without
        /// further checks; an empty body is a zero-length array.
        /// </summary>
        public SecureTcpResponse(StatusCode statusCode, string statusText, ResponseHeaders headers, byte[] contentBytes)
        {
            if (statusText == null) throw new ArgumentNullException("statusText");
            if (headers == null) throw new ArgumentNullException("headers");
            if (contentBytes == null) throw new ArgumentNullException("contentBytes");

            this.statusCode = statusCode;
            this.statusText = statusText;
            this.headers = headers;
            this.contentBytes = contentBytes;
        }

        public StatusCode StatusCode
        {
            get { return statusCode; }
        }

        public string StatusText
        {
            get { return statusText; }
        }

        public ResponseHeaders Headers
        {
            get { return headers; }
        }

        public byte[] ContentBytes
        {
            get { return contentBytes; }
        }
    }

    public static class SecureTcpResponseExtensions
    {
        public static string ReadContentAsText(this SecureTcpResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            return Encoding.UTF8.GetString(response.ContentBytes);
        }

        /// <summary>
        /// Decodes the body as UTF-8 first, then deserializes that text as JSON into TResource.
        /// </summary>
        public static TResource ReadContentAs<TResource>(this SecureTcpResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            return Json.Deserialize<TResource>(response.ReadContentAsText());
        }
    }
}
