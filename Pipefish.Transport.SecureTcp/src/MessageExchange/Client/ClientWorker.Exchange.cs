/*
 * Runs one round of the client side of the message exchange: it posts up to BatchSize pending
 * messages over a secure TCP request that is pinned to the server's thumbprint, and stores what
 * the remote side publishes back.
 */
using System.Linq;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
    internal sealed partial class ClientWorker
    {
        /// <summary>
        /// Posts the next outgoing batch to the remote message exchange, stores what comes back,
        /// confirms what was delivered and stores the eager transfer receipts.
        /// </summary>
        private bool PerformExchange()
        {
            var outgoing = allOutgoing.Take(BatchSize).ToArray();
            var mxRequest = new MessageExchangeRequest { SubscriberSpace = localSpace, PublishedMessages = outgoing };
            var response = new SecureTcpClient(clientCertificate).Send(new SecureTcpRequest(Method.Post, remoteMx, remoteServerThumbprint, mxRequest));
            // A non-OK answer throws before anything is stored or removed, so the same batch is
            // taken again on the next exchange.
            if (response.StatusCode != StatusCode.OK)
            {
                throw new PipefishException("The message exchange at " + remoteMx + " answered " + response.StatusCode + ": " + response.ReadContentAsText());
            }

            var incoming = response.ReadContentAs<MessageExchangeResponse>().PublishedMessages;
            foreach (var message in incoming)
            {
                messageStore.Store(message);
            }

            // Outgoing messages are removed and confirmed only after the OK answer and after the
            // incoming ones are stored.
            foreach (var message in outgoing)
            {
                allOutgoing.Remove(message);
                messageStore.ConfirmAccepted(message);
            }

            foreach (var receipt in CreateTransferReceipts(outgoing))
            {
                messageStore.Store(receipt);
            }

            // True when either side had something to move: 0 sent and 3 received gives true, and
            // both empty gives false.
            return outgoing.Length != 0 || incoming.Length != 0;
        }
    }
}
