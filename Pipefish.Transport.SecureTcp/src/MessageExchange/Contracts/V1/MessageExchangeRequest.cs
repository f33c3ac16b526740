/*
 * The JSON body a client posts to the v1 exchange endpoint.
 */
using System;
using Pipefish.Core;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1
{
    public class MessageExchangeRequest
    {
        public String SubscriberSpace { get; set; }
        public Message[] PublishedMessages { get; set; }
    }
}
