/*
 * Defines the receipt a worker sends back to a message's sender once the message is transferred.
 * It also adds helpers for the message-header flag that asks for such receipts.
 */
using System;
using Pipefish.Core;

namespace Pipefish.Transport.SecureTcp.MessageExchange
{
    // Versioning of the protocol is specified by the URL, specifically "/v1".

    public class EagerTransferReceipt : IMessage
    {
        /// <summary>
        /// The id of the message whose transfer this receipt confirms.
        /// </summary>
        public Guid TransferredMessageId { get; private set; }
        public EagerTransferReceipt(Guid transferredMessageId)
        {
            TransferredMessageId = transferredMessageId;
        }
    }

    public static class ProtocolExtensions
    {
        public const string SupportsEagerTransferReceiptHeader = "Supports-Eager-Transfer-Receipt";

        public static void SetSupportsEagerTransferReceipt(this Message @this, bool isEagerReceipt)
        {
            @this.SetHeaderFlag(SupportsEagerTransferReceiptHeader, isEagerReceipt);
        }

        /// <summary>
        /// The result is nullable; ClientWorker sends a receipt only when it is exactly true.
        /// </summary>
        public static bool? TryGetSupportsEagerTransferReceipt(this Message @this)
        {
            return @this.TryGetHeaderFlag(SupportsEagerTransferReceiptHeader);
        }
    }
}
