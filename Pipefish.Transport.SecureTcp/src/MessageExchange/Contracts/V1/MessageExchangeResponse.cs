/*
 * The JSON body returned by the v1 exchange endpoint.
 */
using Pipefish.Core;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1
{
    public class MessageExchangeResponse
    {
        public Message[] PublishedMessages { get; set; }
    }
}
