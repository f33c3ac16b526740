/*
 * Tests the request/response layer over a secure TCP server. The fixture registers "/echo" for
 * every Method, each handler echoing the method in a header and the body as text, plus a GET-only
 * "/private" route. Tests send through SecureTcpClient with a pinned server thumbprint and check
 * status codes, headers and bodies, a thumbprint mismatch, and a raw malformed request written
 * over TLS.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class RequestResponseTests : IDisposable
    {
        readonly SecureTcpServer server;
        readonly Uri root;

        public RequestResponseTests()
        {
            var router = new Router();
            foreach (Method method in Enum.GetValues(typeof(Method)))
            {
                // Each echo route is added with a trailing true argument that "/private" does not
                // pass; the third test shows "/private" answering OK to the client certificate and
                // Unauthorized to the stranger's.
                router.Add(method, "/echo", (request, parameters, response) =>
                {
                    response.Headers["X-Method"] = request.Method.ToString();
                    // The body is read using Content-Length (0 when absent), so the reader stops
                    // at the declared length and does not wait for the connection to close.
                    response.SendText(new StreamReader(request.Content).ReadToEnd(request.Headers.ContentLength ?? 0));
                }, true);
            }
            router.Add(Method.Get, "/private", (request, parameters, response) => response.SendText("secret"));
            server = Certificates.StartServer(router, out root);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void EachMethodReachesItsRouteAndAnswersStatusHeadersAndBody()
        {
            var client = new SecureTcpClient(Certificates.Client);
            foreach (Method method in Enum.GetValues(typeof(Method)))
            {
                // Uri(root, "echo") resolves to "/echo" because root ends in a slash.
                var response = client.Send(new SecureTcpRequest(method, new Uri(root, "echo"), Certificates.Server.Thumbprint, "hello " + method));

                Assert.Equal(StatusCode.OK, response.StatusCode);
                Assert.Equal(method.ToString(), response.Headers["X-Method"]);
                Assert.Equal("hello " + method, response.ReadContentAsText());
            }
        }

        [Fact]
        public void AServerWithAnotherThumbprintIsRefusedNamingBoth()
        {
            var client = new SecureTcpClient(Certificates.Client);
            // The server presents its own certificate, not the stranger's, so the client throws
            // and its message names both the expected and the actual thumbprint.
            var error = Assert.Throws<PipefishException>(() => client.Send(new SecureTcpRequest(Method.Get, new Uri(root, "echo"), Certificates.Stranger.Thumbprint)));

            Assert.Contains(Certificates.Stranger.Thumbprint, error.Message);
            Assert.Contains(Certificates.Server.Thumbprint, error.Message);
        }

        [Fact]
        public void UnknownRoutesAndRefusedClientsAndMalformedRequestsAreAnswered()
        {
            var thumbprint = Certificates.Server.Thumbprint;
            Assert.Equal(StatusCode.NotFound, new SecureTcpClient(Certificates.Client).Send(new SecureTcpRequest(Method.Get, new Uri(root, "nowhere"), thumbprint)).StatusCode);
            Assert.Equal(StatusCode.OK, new SecureTcpClient(Certificates.Client).Send(new SecureTcpRequest(Method.Get, new Uri(root, "private"), thumbprint)).StatusCode);
            Assert.Equal(StatusCode.Unauthorized, new SecureTcpClient(Certificates.Stranger).Send(new SecureTcpRequest(Method.Get, new Uri(root, "private"), thumbprint)).StatusCode);
            // The request line has no protocol version, and the server answers with a raw status
            // line beginning "HTTP/1.0 400".
            Assert.StartsWith("HTTP/1.0 400", SendRaw("GET /echo\r\n\r\n"));
        }

        string SendRaw(string text)
        {
            // Opens TLS 1.2 with no client certificate and accepts any server certificate, writes
            // the text, and reads until the server closes the connection.
            using (var tcp = new TcpClient("localhost", root.Port))
            using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
            {
                ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                var bytes = Encoding.UTF8.GetBytes(text);
                ssl.Write(bytes, 0, bytes.Length);
                return new StreamReader(ssl).ReadToEnd();
            }
        }
    }

    static class ReaderExtensions
    {
        /// <summary>
        /// Calls Read repeatedly until length chars are in the buffer, because one Read can return
        /// fewer; a length of 0 gives an empty string. Length counts chars, which equals the byte
        /// count for the ASCII bodies used here.
        /// </summary>
        public static string ReadToEnd(this StreamReader reader, long length)
        {
            var buffer = new char[length];
            var read = 0;
            while (read < length) read += reader.Read(buffer, read, (int)length - read);
            return new string(buffer);
        }
    }
}
