/*
 * Reads the instance name from the command line, finds that instance's installed record, then
 * starts a ServerHost and blocks until a stop request before disposing it. ServerHost.Start opens
 * the embedded document store first, because the certificate, trusted machine thumbprints and
 * guest user all come from it. It then starts the Secure TCP server, the Nancy web host for the
 * API, and a five-second timer that runs queued delete tasks. Dispose tears these down in roughly
 * reverse order, closing the document store last, after the timer, web host and container that use
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using System.Security.Cryptography.X509Certificates;
using Octopus.Platform.Documents.Model.Certificates;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Security.MasterKey;
using Nancy.Hosting.Self;
using Octopus.Platform.Documents.Persistence.Deletion;
using Octopus.Server.Web;
using Octopus.Shared.Configuration;
using Raven.Client;
using Octopus.Shared.Security;
using Pipefish.Streaming;
using Pipefish.Transport;
using Pipefish.Transport.SecureTcp;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Transport.SecureTcp.Streaming.Server;

namespace Octopus.Server
{
    /// <summary>
    /// The server's start: Octopus.Server.exe --instance="NAME" reads the instance's settings and
    /// serves Secure TCP on the communications port until it is stopped (Ctrl+C, SIGINT or SIGTERM).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Takes the first argument of the form --instance=NAME and trims surrounding double
            // quotes, so --instance="Main" gives Main; any other argument is ignored.
            var instanceName = args.Where(a => a.StartsWith("--instance=")).Select(a => a.Substring("--instance=".Length).Trim('"')).FirstOrDefault();
            if (string.IsNullOrEmpty(instanceName))
            {
                Console.Error.WriteLine("Usage: Octopus.Server.exe --instance=\"NAME\"");
                return 1;
            }

            // Looks up the installed record by application and name; null means the instance is
            // not installed here, and the exit code is 1.
            var instance = new ApplicationInstanceStore().GetInstance(ApplicationName.OctopusServer, instanceName);
            if (instance == null)
            {
                Console.Error.WriteLine("The instance " + instanceName + " has not been installed on this machine.");
                return 1;
            }

            // The stop handlers are set up before the server starts, so a Ctrl+C or signal during
            // start-up is already captured by them.
            var waitForStop = PrepareToStop();
            using (new ServerHost(instance).Start())
            {
                Console.WriteLine("The server is running. Press Ctrl+C to stop.");
                waitForStop();
            }
            Console.WriteLine("The server has stopped.");
            // Mono's shutdown can wait on thread-pool threads that the stopped listener left behind.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>
        /// Returns a blocking wait that ends on the first stop request: Ctrl+C on Windows, SIGINT
        /// or SIGTERM elsewhere through Mono.Unix.
        /// </summary>
        static Action PrepareToStop()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    // Cancelling the event keeps the process alive, so Main can dispose the host
                    // and print its closing message.
                    e.Cancel = true;
                    stopped.Set();
                };
                return () => stopped.WaitOne();
            }

            // Under Mono a service is stopped with SIGTERM, and SIGINT may be ignored in the background.
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            // WaitAny blocks until either of the two signals has been received.
            return () => UnixSignal.WaitAny(signals);
        }
    }

    /// <summary>
    /// Creates the parts of one instance's server from its settings and sets them going.
    /// </summary>
    public class ServerHost : IDisposable
    {
        readonly ApplicationInstanceRecord instance;
        /// <summary>
        /// These are null until Start assigns them, and Dispose skips any that are still null.
        /// </summary>
        SecureTcpServerDistributor distributor;
        SecureTcpServer communicationsServer;
        Autofac.IContainer container;
        NancyHost webHost;
        Timer deleteTasks;
        /// <summary>
        /// Lock that keeps timer callbacks from overlapping: a tick that finds a pass still running
        /// returns at once.
        /// </summary>
        readonly object deleteTasksSync = new object();

        public ServerHost(ApplicationInstanceRecord instance)
        {
            this.instance = instance;
        }

        public InMemoryMessageStore MessageStore { get; private set; }

        public string CertificateThumbprint { get; private set; }

        public IDocumentStore DocumentStore { get; private set; }

        public ServerHost Start()
        {
            // Settings come from the instance's XML configuration file and feed each configuration
            // object built below.
            var settings = new XmlFileKeyValueStore(instance.ConfigurationFilePath);
            var home = new HomeConfiguration(instance.ApplicationName, settings);
            var communications = new CommunicationsConfiguration(settings, home);

            var storage = new OctopusServerStorageConfiguration(settings, home);
            var encryption = new MasterKeyEncryption(storage.MasterKey);
            DocumentStore = DocumentStoreFactory.Open(home, storage);
            // Saved only after the document store has opened, so a failed open leaves the file as
            // it was.
            settings.Save();

            // The certificate needs both the open store and the master key, so it is loaded after
            // them.
            var certificate = LoadOrCreateCertificate(encryption);
            CertificateThumbprint = certificate.Thumbprint;

            MessageStore = new InMemoryMessageStore();
            distributor = new SecureTcpServerDistributor(MessageStore);
            // Needs the distributor created just above; the trusted set is filled only here, at
            // start, and the authorization check below reads it.
            var trustedThumbprints = RegisterMachines();
            var router = new Router();
            new MessageExchangeModule(distributor).AddRoutes(router);
            new StreamingModule(new FileSystemStreamStore(Path.Combine(home.HomeDirectory, "Streams"))).AddRoutes(router);

            // Listens on every local address at the services port; a client is authorized only
            // when its certificate thumbprint is in the set from RegisterMachines.
            communicationsServer = new SecureTcpServer(
                new IPEndPoint(IPAddress.Any, communications.ServicesPort),
                certificate,
                (clientEndPoint, clientCertificate) => trustedThumbprints.Contains(clientCertificate.Thumbprint)
                    ? AuthorizationResult.Authorized
                    : AuthorizationResult.Failed("The client certificate " + clientCertificate.Thumbprint + " is not one of a known machine."),
                router.BuildClientHandler());
            communicationsServer.Start();
            Console.WriteLine("Listening for Secure TCP clients on port " + communications.ServicesPort + " with certificate " + CertificateThumbprint);

            var webPortal = new WebPortalConfiguration(settings);
            // The guest user is created before the web host starts, so Authenticator's guest
            // lookup can find it on the first request.
            if (webPortal.GuestLoginEnabled) EnsureGuestUser();
            container = WebHost.CreateContainer(DocumentStore, encryption, new DistributionStatus(distributor), webPortal);
            // ListenPrefixes is split on commas and semicolons, so a value of two prefixes
            // separated by ";" gives two URIs. Blank entries are dropped and each entry is trimmed
            // before parsing.
            var prefixes = webPortal.ListenPrefixes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => new Uri(p.Trim())).ToArray();
            // With RewriteLocalhost and automatic URL reservations both off, Nancy listens on the
            // prefixes exactly as given and reserves no URLs itself.
            webHost = new NancyHost(new OctopusBootstrapper(container), new HostConfiguration { RewriteLocalhost = false, UrlReservations = new UrlReservations { CreateAutomatically = false } }, prefixes);
            webHost.Start();
            Console.WriteLine("Serving the API on " + string.Join(", ", prefixes.Select(p => p.ToString())));

            // Due time zero runs the first pass at once, then one every five seconds.
            deleteTasks = new Timer(RunDeleteTasks, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            return this;
        }

        /// <summary>
        /// The user that requests without a key run as while guest login is enabled.
        /// </summary>
        void EnsureGuestUser()
        {
            using (var session = DocumentStore.OpenSession())
            {
                // Returns early if a user already has the fixed guest id, so a restart neither
                // duplicates nor resets it.
                if (session.Load<User>(Authenticator.GuestUserId) != null) return;
                // Stored under GuestUserId, the id Authenticator loads for guests; the
                // identification token is a fresh GUID.
                session.Store(new User { Username = "guest", DisplayName = "Guest", IsActive = true, IdentificationToken = Guid.NewGuid() }, Authenticator.GuestUserId);
                session.SaveChanges();
            }
        }

        /// <summary>
        /// Runs the queued delete tasks, one pass at a time.
        /// </summary>
        void RunDeleteTasks(object state)
        {
            // TryEnter does not wait: if the previous tick's pass still holds the lock, this tick
            // is skipped, not queued.
            if (!Monitor.TryEnter(deleteTasksSync)) return;
            try
            {
                new DeleteTaskRunner(DocumentStore).RunQueued();
            }
            catch (Exception error)
            {
                // The error is written out and swallowed so the timer keeps firing; the next tick
                // tries again.
                Console.Error.WriteLine("Running the delete tasks failed: " + error);
            }
            finally
            {
                Monitor.Exit(deleteTasksSync);
            }
        }

        /// <summary>
        /// Each stored machine that polls (its space and certificate known) gets a message exchange
        /// endpoint; their thumbprints are the clients the Secure TCP server trusts.
        /// </summary>
        HashSet<string> RegisterMachines()
        {
            // Thumbprints compare ignoring letter case, both here and in the server's
            // authorization check.
            var thumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var session = DocumentStore.OpenSession())
            {
                // Waits up to a minute for the index to include writes made before now, so
                // recently stored machines are found; only enabled machines, at most 1024.
                var machines = session.Query<Machine, MachinesIndex>().Customize(q => q.WaitForNonStaleResultsAsOfNow(TimeSpan.FromMinutes(1)))
                    .Where(m => !m.IsDisabled).Take(1024).ToList();
                // A machine lacking either its Squid or its thumbprint is skipped: it gets no
                // endpoint and its certificate is not trusted.
                foreach (var machine in machines.Where(m => !string.IsNullOrEmpty(m.Squid) && !string.IsNullOrEmpty(m.Thumbprint)))
                {
                    distributor.AddEndpoint(machine.Squid, machine.Thumbprint);
                    thumbprints.Add(machine.Thumbprint);
                }
            }
            return thumbprints;
        }

        /// <summary>
        /// The Secure TCP certificate, kept encrypted in the store: made on the first start, reused after.
        /// </summary>
        X509Certificate2 LoadOrCreateCertificate(IMasterKeyEncryption encryption)
        {
            using (var session = DocumentStore.OpenSession())
            {
                var stored = session.Load<Certificate>(Certificate.SingletonId);
                // Every start after the first finds the certificate under the fixed singleton id
                // and decrypts it with the master key.
                if (stored != null) return stored.AsX509Certificate(encryption);

                // First start only: a new certificate is generated, stored encrypted under the
                // singleton id and saved before it is used.
                var certificate = new CertificateGenerator().GenerateNew("CN=Octopus Portal");
                stored = new Certificate();
                stored.SetX509Certificate(certificate, encryption);
                session.Store(stored, Certificate.SingletonId);
                session.SaveChanges();
                return certificate;
            }
        }

        public void Dispose()
        {
            // The timer goes first so no new delete pass begins while the store closes; the
            // document store is disposed last, after everything that uses it.
            if (deleteTasks != null) deleteTasks.Dispose();
            if (webHost != null) webHost.Stop();
            if (container != null) container.Dispose();
            if (communicationsServer != null) communicationsServer.Dispose();
            if (distributor != null) distributor.Dispose();
            if (DocumentStore != null) DocumentStore.Dispose();
        }
    }
}
