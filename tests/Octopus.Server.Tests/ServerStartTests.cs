/*
 * Starts the real server on a registered instance and checks it end to end. TestInstance writes a
 * configuration with two free ports into a fresh temporary home, and registers it under a unique
 * name. It can store a machine before the server starts, and unregisters the instance on Dispose.
 * The start test runs the server executable under mono, reads its startup lines, and calls the
 * HTTP API. It then sends a stream and a message exchange as a known tentacle, and stops the
 * server with SIGTERM. The restart test hosts ServerHost twice in-process on the same instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Octopus.Client;
using Octopus.Platform.Documents.Model.Environments;
using Pipefish;
using Pipefish.Core;
using Pipefish.Transport;
using Pipefish.Transport.SecureTcp.MessageExchange.Client;
using System.Threading;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.Streaming.Client;
using Xunit;


// Embedded stores share the compiled index cache of the test folder: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace Octopus.Server.Tests
{
    /// <summary>
    /// An instance registered and set up as the README says, in a home directory of its own.
    /// </summary>
    public sealed class TestInstance : IDisposable
    {
        public TestInstance()
        {
            // The unique name keeps the instance registration and the home directory apart from
            // those of any other run.
            Name = "test-" + Guid.NewGuid().ToString("N");
            HomeDirectory = Path.Combine(Path.GetTempPath(), Name);
            Directory.CreateDirectory(HomeDirectory);
            // The services port and the web listener each get their own free port.
            ServicesPort = FreePort();
            ListenPrefix = "http://localhost:" + FreePort() + "/";

            var file = Path.Combine(HomeDirectory, "OctopusServer.config");
            var settings = new XmlFileKeyValueStore(file);
            var home = new HomeConfiguration(ApplicationName.OctopusServer, settings) { HomeDirectory = HomeDirectory };
            // These configurations are only built to write their values into the shared settings,
            // which are saved once below.
            new CommunicationsConfiguration(settings, home) { ServicesPort = ServicesPort };
            new WebPortalConfiguration(settings) { ListenPrefixes = ListenPrefix };
            settings.Save();
            Record = new ApplicationInstanceRecord(Name, ApplicationName.OctopusServer, file);
            // Registering the record is what lets the server find this configuration through
            // --instance=Name.
            new ApplicationInstanceStore().SaveInstance(Record);
        }

        public string Name { get; private set; }
        public string HomeDirectory { get; private set; }
        public int ServicesPort { get; private set; }
        public string ListenPrefix { get; private set; }
        public ApplicationInstanceRecord Record { get; private set; }

        /// <summary>
        /// Stores a machine in the instance's document store before the server starts.
        /// </summary>
        public void StoreMachine(Machine machine)
        {
            // Reads the saved configuration again to open the same store the server will use.
            var settings = new XmlFileKeyValueStore(Record.ConfigurationFilePath);
            using (var store = DocumentStoreFactory.Open(new HomeConfiguration(ApplicationName.OctopusServer, settings), new OctopusServerStorageConfiguration(settings)))
            {
                using (var session = store.OpenSession())
                {
                    session.Store(machine);
                    session.SaveChanges();
                }
                // The store is closed only once its indexes have caught up, as the server would leave it.
                WaitForIndexing(store);
            }
            settings.Save();
        }

        public static void WaitForIndexing(Raven.Client.IDocumentStore store)
        {
            // Polls every 100 ms with no time limit.
            while (store.DatabaseCommands.GetStatistics().StaleIndexes.Length != 0)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            // Removes the instance registration made in the constructor.
            new ApplicationInstanceStore().DeleteInstance(Record);
        }

        static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is read back and then
            // released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class ServerStartTests
    {
        [Fact]
        public void TheStartedServerServesItsApiAcceptsAStreamAndAMessageExchangeAndStopsCleanly()
        {
            using (var instance = new TestInstance())
            {
                // The tentacle's certificate thumbprint goes on the stored machine, so the server
                // can recognise it later.
                var tentacle = new CertificateGenerator().GenerateNew("CN=tentacle");
                instance.StoreMachine(new Machine { Name = "tentacle", Squid = "SQ-TENTACLE", Thumbprint = tentacle.Thumbprint, CommunicationStyle = CommunicationStyle.TentacleActive });

                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Octopus.Server.exe");
                // The paths are quoted so that spaces in them survive as single arguments.
                var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --instance=\"" + instance.Name + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true
                });
                var errors = new System.Text.StringBuilder();
                // Standard error is collected on another thread, hence the lock; it explains a
                // start that printed nothing.
                process.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
                process.BeginErrorReadLine();
                try
                {
                    // A null first line means the server exited before printing anything.
                    var first = process.StandardOutput.ReadLine();
                    Assert.True(first != null, "The server did not start: " + errors);
                    // The first line announces the server certificate; its hex thumbprint is what
                    // the clients below pin.
                    var thumbprint = Regex.Match(first, "certificate ([0-9A-F]+)").Groups[1].Value;
                    Assert.Equal("Serving the API on " + instance.ListenPrefix, process.StandardOutput.ReadLine());
                    Assert.Equal("The server is running. Press Ctrl+C to stop.", process.StandardOutput.ReadLine());
                    // The root document reports the API version.
                    Assert.Equal("3.0.0", new OctopusRepository(new OctopusServerEndpoint(instance.ListenPrefix)).Client.RootDocument.ApiVersion);
                    // Secure TCP traffic goes to the services port over an https address.
                    var root = new Uri("https://localhost:" + instance.ServicesPort + "/");

                    // The stream lands as the only file under Streams in the instance home, and
                    // the receipt length counts its 3 bytes.
                    var receipt = StreamSender.Send(new MemoryStream(new byte[] { 1, 2, 3 }), root, tentacle, thumbprint);
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Directory.GetFiles(Path.Combine(instance.HomeDirectory, "Streams")).Single()));
                    Assert.Equal(3, receipt.Length);
                    // A certificate that no stored machine carries is refused with an Unauthorized
                    // error.
                    var stranger = Assert.Throws<PipefishException>(() => StreamSender.Send(new MemoryStream(new byte[] { 1 }), root, new CertificateGenerator().GenerateNew("CN=stranger"), thumbprint));
                    Assert.Contains("Unauthorized", stranger.Message);

                    var store = new InMemoryMessageStore();
                    using (var client = new SecureTcpClientDistributor(store))
                    {
                        // Maps the tentacle's squid to the server actor "octopus" at the services
                        // address, retrying every 200 ms.
                        client.AddEndpointMapping("SQ-TENTACLE", tentacle, "octopus", thumbprint, root, new[] { TimeSpan.FromMilliseconds(200) });
                        store.Store(new Message(new ActorId("deployer", "SQ-TENTACLE"), new ActorId("server", "octopus"), new Ping()));
                        ConnectionStatus status = null;
                        // Up to 100 rounds of 200 ms (about 20 s) until the ping is confirmed and
                        // the connection reports connected.
                        for (var i = 0; i < 100 && (store.GetUnconfirmed("octopus").Count != 0 || status == null || !status.IsConnected); i++)
                        {
                            Thread.Sleep(200);
                            // The status is read each round, so it is never null after the first
                            // pass.
                            Assert.True(client.TryGetConnectionStatus("octopus", out status));
                        }
                        Assert.Empty(store.GetUnconfirmed("octopus"));
                        Assert.True(status.IsConnected, status.StatusMessage);
                    }

                    // SIGTERM asks the server to stop gracefully, unlike Kill, which the test only
                    // uses as a last resort.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    // The server gets 30 seconds to exit, then must print its stop line and exit
                    // with code 0.
                    Assert.True(process.WaitForExit(30000), "The server did not stop.");
                    Assert.Equal("The server has stopped.", process.StandardOutput.ReadLine());
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // If the server is still running after a failed assertion, it is killed so the
                    // test leaves no process behind.
                    if (!process.HasExited) process.Kill();
                }
            }
        }
    }

    /// <summary>
    /// An empty message, only used to test delivery.
    /// </summary>
    public class Ping : IMessage
    {
    }
}

namespace Octopus.Server.Tests
{
    using Octopus.Platform.Documents.Model.Users;
    using Octopus.Platform.Documents.Persistence.Indexes;

    public class ServerRestartTests
    {
        [Fact]
        public void AServerStartedTwiceKeepsItsDocumentsItsCertificateAndItsIndexes()
        {
            using (var instance = new TestInstance())
            {
                string thumbprint;
                // Start hosts the server in-process, and disposing it stops the server before the
                // second start.
                using (var first = new ServerHost(instance.Record).Start())
                {
                    // The thumbprint is kept to check that the restart reuses the same
                    // certificate.
                    thumbprint = first.CertificateThumbprint;
                    using (var session = first.DocumentStore.OpenSession())
                    {
                        session.Store(new Team { Name = "Ops" });
                        session.SaveChanges();
                    }
                }

                using (var second = new ServerHost(instance.Record).Start())
                {
                    Assert.Equal(thumbprint, second.CertificateThumbprint);
                    using (var session = second.DocumentStore.OpenSession())
                        Assert.Equal("Ops", session.Load<Team>("teams-1").Name);
                    // The index must still be present after the restart.
                    Assert.Contains(new UserByTeamIndex().IndexName, second.DocumentStore.DatabaseCommands.GetIndexNames(0, 100));
                }
                // The documents live in a RavenDB folder under the instance home.
                Assert.True(Directory.Exists(Path.Combine(instance.HomeDirectory, "RavenDB")));
            }
        }
    }
}
