/*
 * Sends one request over a fresh TCP connection wrapped in TLS 1.2 and returns the parsed
 * response. The client presents its certificate, and the server's certificate is accepted or
 * rejected by the request's own validation delegate. Once the handshake succeeds, the request
 * line, headers and body are written. The status line and headers are then parsed, and every
 * remaining byte up to the end of the stream becomes the response body. Socket aborts, non-TLS
 * replies and failed authentication are rethrown as PipefishException with a hint about the likely
 * cause.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Pipefish.Transport.SecureTcp.Client
{
    public class SecureTcpClient
    {
        /// <summary>
        /// Offered during every handshake, both in the collection passed to AuthenticateAsClient
        /// and by the selection callback.
        /// </summary>
        private readonly X509Certificate2 clientCertificate;

        public SecureTcpClient(X509Certificate2 clientCertificate)
        {
            this.clientCertificate = clientCertificate;
        }

        public SecureTcpResponse Send(SecureTcpRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // The validation lambda writes this variable, so the AuthenticationException handler
            // can report the delegate's reason; it stays default when validation never ran.
            AuthorizationResult authorizationResult = default(AuthorizationResult);
            try
            {
                
                Diagnostics.Log.Debug("Sending request to: " + request.Uri);

                using (var client = new TcpClient())
                {
                    // For example, a Content-Length of 2,000,000 gives a 30-minute send and
                    // receive timeout, while a request with no Content-Length gets 30 seconds.
                    var timeout = SelectAppropriateTimeoutBasedOnMessageSize(request);
                    client.SendTimeout = (int) timeout.TotalMilliseconds;
                    client.ReceiveTimeout = (int) timeout.TotalMilliseconds;
                    client.Connect(request.Uri.Host, request.Uri.Port);
                    
                    // The TLS policy errors are not consulted: acceptance rests solely on the
                    // request's delegate, and its result is kept for the error message.
                    RemoteCertificateValidationCallback validation = (sender, certificate, chain, sslpolicyerrors) =>
                    {
                        var serverCertificate = new X509Certificate2(certificate);
                        authorizationResult = request.CertificateValidation(serverCertificate);
                        return authorizationResult.IsAuthorized;
                    };
                    
                    using (var netStream = client.GetStream())
                    {
                        Diagnostics.Log.Debug("TCP stream established");

                        // With leaveInnerStreamOpen set to false, disposing the SSL stream also
                        // closes the network stream.
                        using (var sslStream = new SslStream(netStream, false, validation, UserCertificateSelectionCallback))
                        {
                            Diagnostics.Log.Debug("SSL stream established; authenticating as client for TLS. Client certificate thumbprint: " +  this.clientCertificate.Thumbprint);
                            
                            // Only TLS 1.2 is offered, and the revocation check is off; the URI
                            // host is the expected server name.
                            sslStream.AuthenticateAsClient(request.Uri.Host, new X509Certificate2Collection(this.clientCertificate), SslProtocols.Tls12, false);
                            Diagnostics.Log.Debug("SSL stream successfully authenticated as a client");

                            ProtocolParser.FormatRequest(sslStream, request.Method, request.Uri, request.Headers, ProtocolParser.DefaultProtocol);
                            // Rewinds a stream that an earlier send, for example, left at its end,
                            // so the whole body is sent again; empty streams are left alone.
                            if (request.Content.Length != 0 && request.Content.Position != 0)
                            {
                                request.Content.Position = 0;
                            }
                            request.Content.CopyTo(sslStream);
                            sslStream.Flush();
                            Diagnostics.Log.Debug("Request serialized and sent; deserializing response");

                            StatusCode status;
                            string statusTextActual;
                            ResponseHeaders responseHeaders;
                            string protocol;
                            // Consumes only the status line and headers, leaving the body unread
                            // on the stream.
                            ProtocolParser.ParseResponse(sslStream, out status, out statusTextActual, out responseHeaders, out protocol);

                            var memoryStream = new MemoryStream();
                            // Reads until the server closes its side, so the body is bounded by
                            // connection close rather than by any Content-Length header.
                            sslStream.CopyTo(memoryStream);
                            Diagnostics.Log.Debug("Response deserialized");

                            return new SecureTcpResponse(status, statusTextActual, responseHeaders, memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (IOException ex)
            {
                var socketException = ex.InnerException as SocketException;
                if (socketException != null)
                {
                    // These are the two socket error codes that this code treats as the remote
                    // host aborting or resetting the connection.
                    if (socketException.ErrorCode == 10053 || socketException.ErrorCode == 10054)
                    {
                        throw new PipefishException("The remote host aborted the connection. This can happen when the remote server does not trust the certificate that we provided.", ex);
                    }
                }

                // Matched against the exact exception message text, so a differently worded
                // message falls through to the bare rethrow.
                if (ex.Message == "The handshake failed due to an unexpected packet format.")
                {
                    // Points the user at the plain-HTTP form of the address so they can see what
                    // is actually listening there.
                    var replacement = request.Uri.ToString().ToLowerInvariant().Replace("https://", "http://");
                    var hint = string.Format("The response from the remote host was not a valid SSL/TLS handshake. This can happen when a different service than expected is listening on the remote port. Visiting {0} in a web browser may assist with identifying the listening service.", replacement);
                    throw new PipefishException(hint, ex);
                }
                throw;
            }
            catch (AuthenticationException ex)
            {
                // Falls back to a generic explanation when the validation delegate gave no reason,
                // or never ran.
                var detail = " " + (authorizationResult.ReasonForFailure ?? "This happens when the remote host presents a different certificate from the one we expected.");
                throw new PipefishException("We aborted the connection because the remote host was not authenticated." + detail, ex);
            }
        }

        /// <summary>
        /// 1048576 bytes is 1 MiB: bodies at or above it get 30 minutes, and everything else,
        /// including requests without Content-Length, gets 30 seconds.
        /// </summary>
        private TimeSpan SelectAppropriateTimeoutBasedOnMessageSize(SecureTcpRequest request)
        {
            var timeout = TimeSpan.FromSeconds(30);
            if (request.Headers.ContentLength.HasValue)
            {
                var length = request.Headers.ContentLength;
                if (length >= 1048576 && length.HasValue)
                {
                    timeout = TimeSpan.FromMinutes(30);
                }
            }

            return timeout;
        }

        /// <summary>
        /// Returns the configured certificate whatever issuers the server lists as acceptable.
        /// </summary>
        private X509Certificate UserCertificateSelectionCallback(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            return clientCertificate;
        }
    }
}
