/*
 * Provides certificates shared by every test and a helper that starts a secure TCP server on a
 * free loopback port. Tests pass a router, get back the started server, and use the returned root
 * URI as the base for requests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Octopus.Shared.Security;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public static class Certificates
    {
        /// <summary>
        /// Static readonly fields are generated once, so every test class sees the same
        /// thumbprints.
        /// </summary>
        public static readonly X509Certificate2 Server = new CertificateGenerator().GenerateNew("CN=test-server");
        public static readonly X509Certificate2 Client = new CertificateGenerator().GenerateNew("CN=test-client");
        public static readonly X509Certificate2 Stranger = new CertificateGenerator().GenerateNew("CN=test-stranger");

        public static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused port; the listener is stopped so
            // the server can bind that port next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A started server on loopback whose validation authorizes only the test client's certificate.
        /// </summary>
        public static SecureTcpServer StartServer(Router router, out Uri root)
        {
            var port = FreePort();
            root = new Uri("https://localhost:" + port + "/");
            // A client certificate is authorized only when its thumbprint matches Client; any
            // other certificate fails with the reason "unknown client".
            var server = new SecureTcpServer(new IPEndPoint(IPAddress.Loopback, port), Server,
                (endPoint, provided) => provided.Thumbprint == Client.Thumbprint ? AuthorizationResult.Authorized : AuthorizationResult.Failed("unknown client"),
                router.BuildClientHandler());
            server.Start();
            return server;
        }
    }
}
