using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Octopus.Client;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1;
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
            Name = "test-" + Guid.NewGuid().ToString("N");
            HomeDirectory = Path.Combine(Path.GetTempPath(), Name);
            Directory.CreateDirectory(HomeDirectory);
            ServicesPort = FreePort();
            ListenPrefix = "http://localhost:" + FreePort() + "/";

            var file = Path.Combine(HomeDirectory, "OctopusServer.config");
            var settings = new XmlFileKeyValueStore(file);
            var home = new HomeConfiguration(ApplicationName.OctopusServer, settings) { HomeDirectory = HomeDirectory };
            new CommunicationsConfiguration(settings, home) { ServicesPort = ServicesPort };
            new WebPortalConfiguration(settings) { ListenPrefixes = ListenPrefix };
            settings.Save();
            Record = new ApplicationInstanceRecord(Name, ApplicationName.OctopusServer, file);
            new ApplicationInstanceStore().SaveInstance(Record);
        }

        public string Name { get; private set; }
        public string HomeDirectory { get; private set; }
        public int ServicesPort { get; private set; }
        public string ListenPrefix { get; private set; }
        public ApplicationInstanceRecord Record { get; private set; }

        public void Dispose()
        {
            new ApplicationInstanceStore().DeleteInstance(Record);
        }

        static int FreePort()
        {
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
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Octopus.Server.exe");
                var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --instance=\"" + instance.Name + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true
                });
                try
                {
                    var thumbprint = Regex.Match(process.StandardOutput.ReadLine(), "certificate ([0-9A-F]+)").Groups[1].Value;
                    Assert.Equal("Serving the API on " + instance.ListenPrefix, process.StandardOutput.ReadLine());
                    Assert.Equal("The server is running. Press Ctrl+C to stop.", process.StandardOutput.ReadLine());
                    Assert.Equal("3.0.0", new OctopusRepository(new OctopusServerEndpoint(instance.ListenPrefix)).Client.RootDocument.ApiVersion);
                    var root = new Uri("https://localhost:" + instance.ServicesPort + "/");
                    var client = new CertificateGenerator().GenerateNew("CN=client");

                    var receipt = StreamSender.Send(new MemoryStream(new byte[] { 1, 2, 3 }), root, client, thumbprint);
                    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Directory.GetFiles(Path.Combine(instance.HomeDirectory, "Streams")).Single()));
                    Assert.Equal(3, receipt.Length);

                    var exchange = new SecureTcpRequest(Method.Post, new Uri(root, "mx/v1"), thumbprint, (object)new MessageExchangeRequest { SubscriberSpace = "unregistered", PublishedMessages = new Pipefish.Core.Message[0] });
                    var answer = new SecureTcpClient(client).Send(exchange);
                    Assert.Equal(StatusCode.BadRequest, answer.StatusCode);
                    Assert.Contains("no longer valid", answer.ReadContentAsText());

                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(10000));
                    Assert.Equal("The server has stopped.", process.StandardOutput.ReadLine());
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }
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
                using (var first = new ServerHost(instance.Record).Start())
                {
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
                    Assert.Contains(new UserByTeamIndex().IndexName, second.DocumentStore.DatabaseCommands.GetIndexNames(0, 100));
                }
                Assert.True(Directory.Exists(Path.Combine(instance.HomeDirectory, "RavenDB")));
            }
        }
    }
}
