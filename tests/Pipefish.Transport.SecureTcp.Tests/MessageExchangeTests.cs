/*
 * Tests message exchange between a server-side distributor and a client-side distributor over a
 * secure TCP server on loopback. xUnit builds a new instance for each test, so every test gets
 * empty stores, a server distributor whose routes are registered on a router, a server started
 * with that router, and a client distributor. A test stores a message in one store and waits for
 * it in the other with WaitFor. StatusOf polls a distributor's connection status until a predicate
 * holds, because status can change after the messages themselves have arrived.
 */
using System;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Messages.Delivery;
using Pipefish.Transport.SecureTcp.MessageExchange.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class Ping : IMessage
    {
        public string Text { get; set; }
    }

    public class MessageExchangeTests : IDisposable
    {
        /// <summary>
        /// A one-entry polling sequence of 200 ms, given to every endpoint mapping so the client
        /// polls often enough for WaitFor's ten-second limit.
        /// </summary>
        static readonly TimeSpan[] FastPolling = { TimeSpan.FromMilliseconds(200) };

        readonly InMemoryMessageStore serverStore = new InMemoryMessageStore();
        readonly InMemoryMessageStore clientStore = new InMemoryMessageStore();
        readonly SecureTcpServerDistributor serverDistributor;
        readonly SecureTcpClientDistributor clientDistributor;
        readonly SecureTcpServer server;
        readonly Uri root;

        public MessageExchangeTests()
        {
            serverDistributor = new SecureTcpServerDistributor(serverStore);
            var router = new Router();
            // Routes must be added before StartServer, which builds the client handler from the
            // router at that point.
            new MessageExchangeModule(serverDistributor).AddRoutes(router);
            server = Certificates.StartServer(router, out root);
            clientDistributor = new SecureTcpClientDistributor(clientStore);
        }

        public void Dispose()
        {
            clientDistributor.Dispose();
            server.Dispose();
            serverDistributor.Dispose();
        }

        /// <summary>
        /// Checks the store up to 100 times with 100 ms sleeps (about ten seconds) and returns the
        /// first unconfirmed message in the space; otherwise throws, naming the space.
        /// </summary>
        static Message WaitFor(InMemoryMessageStore store, string space)
        {
            for (var i = 0; i < 100; i++)
            {
                var message = store.GetUnconfirmed(space).FirstOrDefault();
                if (message != null) return message;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No message arrived for " + space);
        }

        static ConnectionStatus StatusOf(IDistributor distributor, string space)
        {
            ConnectionStatus status;
            // Asserting here makes a test fail at this point when the distributor has no record of
            // the space, rather than letting it read a default status.
            Assert.True(distributor.TryGetConnectionStatus(space, out status));
            return status;
        }

        /// <summary>
        /// The status of a space once it shows what is expected, or as it is after ten seconds.
        /// </summary>
        static ConnectionStatus StatusOf(IDistributor distributor, string space, Func<ConnectionStatus, bool> expected)
        {
            var status = StatusOf(distributor, space);
            // The status is checked before the first sleep, so a status that already matches
            // returns at once; after 100 tries the last status is returned and the caller's
            // assertion reports the failure.
            for (var i = 0; i < 100 && !expected(status); i++)
            {
                Thread.Sleep(100);
                status = StatusOf(distributor, space);
            }
            return status;
        }

        [Fact]
        public void MessagesAndRepliesCrossBothWays()
        {
            // The server expects the client certificate for space "tentacle"; the client maps its
            // "tentacle" to the server's "server" space at root, pinning the server's thumbprint.
            serverDistributor.AddEndpoint("tentacle", Certificates.Client.Thumbprint);
            clientDistributor.AddEndpointMapping("tentacle", Certificates.Client, "server", Certificates.Server.Thumbprint, root, FastPolling);

            // Sent from deployer@tentacle to worker@server, so it is stored in the client store
            // and must arrive in the server store under "server".
            var request = new Message(new ActorId("deployer", "tentacle"), new ActorId("worker", "server"), new Ping { Text = "to the server" });
            clientStore.Store(request);
            var arrived = WaitFor(serverStore, "server");
            Assert.Equal(request.Id, arrived.Id);
            Assert.Equal("to the server", ((Ping)arrived.Body).Text);

            // The reply goes back through the server store and reaches the client under
            // "tentacle", addressed to the original sender "deployer".
            serverStore.Store(arrived.Reply(new Ping { Text = "back" }));
            var reply = WaitFor(clientStore, "tentacle");
            Assert.Equal("back", ((Ping)reply.Body).Text);
            Assert.Equal("deployer", reply.To.Name);

            Assert.True(StatusOf(serverDistributor, "tentacle", s => s.IsConnected).IsConnected);
            Assert.True(StatusOf(clientDistributor, "server", s => s.IsConnected).IsConnected);
            // After delivery the client's outgoing "server" space holds no unconfirmed messages.
            Assert.Empty(clientStore.GetUnconfirmed("server"));
        }

        [Fact]
        public void AWrongThumbprintIsRefusedAndRecordedAndAnUnknownSpaceIsABadRequest()
        {
            // The server expects the stranger's thumbprint for "tentacle" while the client
            // presents its own certificate. That certificate passes the server's TLS validation,
            // so the refusal comes from the distributor's per-space check, and the recorded error
            // names the thumbprint that was presented.
            serverDistributor.AddEndpoint("tentacle", Certificates.Stranger.Thumbprint);
            clientDistributor.AddEndpointMapping("tentacle", Certificates.Client, "server", Certificates.Server.Thumbprint, root, FastPolling);
            // "other" was never added on the server, so that connection is expected to be answered
            // BadRequest.
            clientDistributor.AddEndpointMapping("unknown", Certificates.Client, "other", Certificates.Server.Thumbprint, root, FastPolling);
            var serverStatus = StatusOf(serverDistributor, "tentacle", s => s.LastError != null);
            Assert.False(serverStatus.IsConnected);
            Assert.Contains(Certificates.Client.Thumbprint, serverStatus.LastError.Message);
            Assert.Contains("Unauthorized", StatusOf(clientDistributor, "server", s => s.LastError != null).LastError.Message);
            Assert.Contains("BadRequest", StatusOf(clientDistributor, "other", s => s.LastError != null).LastError.Message);
        }

        [Fact]
        public void AnExchangeWaitingForMessagesHoldsUpNoOtherSpace()
        {
            serverDistributor.AddEndpoint("tentacle", Certificates.Client.Thumbprint);
            serverDistributor.AddEndpoint("other", Certificates.Stranger.Thumbprint);
            // Nothing is queued for "tentacle", so this dequeue waits its full five seconds; the
            // 500 ms sleep lets the thread start waiting first.
            var waiting = new Thread(() => serverDistributor.Dequeue("tentacle", null, 10, TimeSpan.FromSeconds(5)));
            waiting.Start();
            Thread.Sleep(500);

            var watch = System.Diagnostics.Stopwatch.StartNew();
            serverDistributor.Dequeue("other", null, 10, null);
            // The dequeue for "other" must return in under two seconds while "tentacle" is still
            // waiting; Join then waits for the blocked thread to finish.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
            waiting.Join();
        }

        [Fact]
        public void PollingSequencesCanBeReadAndChanged()
        {
            var connection = clientDistributor.AddEndpointMapping("tentacle", Certificates.Client, "server", Certificates.Server.Thumbprint, root, FastPolling);
            Assert.Equal(FastPolling, connection.GetPollingSequence());

            var idle = new[] { TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan };
            connection.SetPollingSequence(idle);
            Assert.Equal(idle, connection.GetPollingSequence());
            // An empty sequence is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => connection.SetPollingSequence(new TimeSpan[0]));
        }

        [Fact]
        public void AQueuedMessageCanBeRevoked()
        {
            serverDistributor.AddEndpoint("tentacle", Certificates.Client.Thumbprint);
            var message = new Message(new ActorId("worker", "server"), new ActorId("deployer", "tentacle"), new Ping());
            serverStore.Store(message);

            // Revoke returns true for the queued message, after which neither the store nor the
            // buffered count shows it.
            Assert.True(serverStore.Revoke(message.Id));
            Assert.Empty(serverStore.GetUnconfirmed("tentacle"));
            Assert.Equal(0, StatusOf(serverDistributor, "tentacle").BufferedMessageCount);
        }

        [Fact]
        public void ATrackedMessageThatExpiresUnreachedIsAnsweredWithADeliveryFailure()
        {
            // Disposing the server first makes it unreachable, so the tracked message expires
            // after one second without being delivered. The failure event naming it then lands in
            // the client's own "tentacle" space, and the expiry counter for "server" reaches 1.
            server.Dispose();
            clientDistributor.AddEndpointMapping("tentacle", Certificates.Client, "server", Certificates.Server.Thumbprint, root, FastPolling);
            var message = new Message(new ActorId("deployer", "tentacle"), new ActorId("worker", "server"), new Ping());
            message.SetIsTracked(true);
            message.SetExpiresAt(DateTime.UtcNow.AddSeconds(1));
            clientStore.Store(message);

            var failure = WaitFor(clientStore, "tentacle");
            Assert.Equal(message.Id, ((DeliveryFailureEvent)failure.Body).FailedMessage.Id);
            Assert.Empty(clientStore.GetUnconfirmed("server"));
            Assert.Equal(1, StatusOf(clientDistributor, "server", s => s.CountExpiredSinceLastSuccessfulConnection == 1).CountExpiredSinceLastSuccessfulConnection);
        }
    }
}
