/*
 * Keeps one ClientWorker per remote space. Each worker is subscribed to the shared message store
 * so outgoing messages reach it. Workers are removed, stopped and queried by remote-space name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Transport.SecureTcp.Util;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
    public sealed class SecureTcpClientDistributor : IDisposable, IDistributor
    {
        /// <summary>
        /// One 10-second interval, which NextPoll then repeats indefinitely.
        /// </summary>
        private static readonly IList<TimeSpan> DefaultPollingSequence = new List<TimeSpan>
        {
            TimeSpan.FromSeconds(10),
        };

        private readonly IMessageStore messageStore;
        /// <summary>
        /// Keyed by remote space, which is also each worker's subscription name.
        /// </summary>
        private readonly ConcurrentDictionary<string,ClientWorker> workers = new ConcurrentDictionary<string, ClientWorker>();

        public SecureTcpClientDistributor(IMessageStore messageStore)
        {
            this.messageStore = messageStore;
        }

        public IPollingConnection AddEndpointMapping(string localSpace, X509Certificate2 clientCertificate,
            string remoteSpace, string remoteServerThumbprint, Uri remoteApiRoot)
        {
            return AddEndpointMapping(localSpace, clientCertificate, remoteSpace, remoteServerThumbprint, remoteApiRoot,
                DefaultPollingSequence);
        }

        public IPollingConnection AddEndpointMapping(string localSpace, X509Certificate2 clientCertificate,
            string remoteSpace, string remoteServerThumbprint, Uri remoteApiRoot,
            IList<TimeSpan> initialPollingSequence)
        {
            // The worker and its thread start before the duplicate check, so a failure below must
            // dispose it to stop the thread.
            var clientWorker = new ClientWorker(localSpace, clientCertificate, remoteSpace, remoteServerThumbprint, remoteApiRoot, messageStore, initialPollingSequence);

            try
            {
                bool added = workers.TryAdd(remoteSpace, clientWorker);
                if (!added)
                {
                    // A second mapping for the same remote space is rejected; the first stays
                    // untouched.
                    throw new InvalidOperationException("Mapping already added");
                }

                messageStore.Subscribe(clientWorker);
                return clientWorker;
            }
            catch (Exception)
            {
                clientWorker.Dispose();
                throw;
            }
        }

        public bool RemoveEndpointMapping(string remoteSpace)
        {
            ClientWorker worker;
            bool removed = workers.TryRemove(remoteSpace, out worker);
            if (removed)
            {
                // Unsubscribes by remote space, which matches ClientWorker.Name, before stopping
                // the worker.
                messageStore.Unsubscribe(remoteSpace);
                worker.Dispose();
            }
            return removed;
        }
            
        /// <summary>
        /// Blocks until every worker loop has exited.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in workers)
            {
                kvp.Value.Dispose();
            }
        }

        public bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status)
        {
            ClientWorker worker;
            bool found = workers.TryGetValue(remoteSpace, out worker);
            if (!found)
            {
                status = null;
                return false;
            }

            status = worker.GetStatus();
            return true;
        }
    }
}
