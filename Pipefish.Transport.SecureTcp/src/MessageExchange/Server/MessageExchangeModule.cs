/*
 * Serves the message exchange endpoint, a POST to /mx/v1. It reads a JSON batch of messages that a
 * client publishes for its subscriber space and checks the client certificate thumbprint against
 * the one registered for that space. It then stores the incoming messages and replies with up to
 * ten buffered messages as JSON. The distributor holds all per-space state: this module calls
 * Serves, Store, Dequeue, and then Confirm once the reply is written. It reports a failure to the
 * distributor on a thumbprint mismatch or on any exception inside the try block.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
	using Contracts.V1;
	using Pipefish.Core;
	using Pipefish.Diagnostics;
	using Pipefish.Util;
	using Pipefish.Transport.SecureTcp.Routing;
	using Pipefish.Transport.SecureTcp.Server;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Util;

	public class MessageExchangeModule : IRouteModule
	{
		private readonly SecureTcpServerDistributor distributor;
		/// <summary>
		/// Passed to Dequeue as its maximum wait, but only when a small incoming batch has no
		/// message that reports eager transfer receipt support.
		/// </summary>
		private static readonly TimeSpan ReplyWaitTime = TimeSpan.FromMilliseconds(300);
		/// <summary>
		/// Upper limit on how many buffered messages one reply carries.
		/// </summary>
		private const int BatchSize = 10;
		private const string ProtocolVersionSlug = "/v1";

		public MessageExchangeModule(SecureTcpServerDistributor distributor)
		{
			if (distributor == null)
				throw new ArgumentNullException("distributor");
			
			this.distributor = distributor;
		}

		public void AddRoutes(Router router)
		{
			router.Add(Method.Post, "/mx" + ProtocolVersionSlug, ExchangeMessages);
		}

		private void ExchangeMessages(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response)
		{
			if (request == null)
				throw new ArgumentNullException("request");
			if (parameters == null)
				throw new ArgumentNullException("parameters");
			if (response == null)
				throw new ArgumentNullException("response");

			// Exact string match, so a value that carries parameters, such as a charset, is
			// refused.
			if (request.Headers.ContentType != "application/json")
				throw new PipefishException("JSON content is expected");

			MessageExchangeRequest mxRequest = Json.Deserialize<MessageExchangeRequest>(
				new StreamReader(request.Content));

			string expectedThumbprint;

			// An unknown space gets a 400 and returns before the try block, so no failure is
			// recorded against any queue.
			if (!this.distributor.Serves(mxRequest.SubscriberSpace, out expectedThumbprint))
			{
				Log.DebugFormat(
					"A connection attempt was made for unknown space {0} by {1}.",
					mxRequest.SubscriberSpace,
					request.ClientEndPoint);
				response.BadRequest("The incoming request was on a communication link (subscription) that is no longer valid. Reset connectivity to perform a new handshake and reestablish communication.");
				return;
			}

			try
			{
				// Ordinal comparison of the registered thumbprint with the one from the client
				// certificate; on a mismatch nothing is stored or dequeued.
				if (expectedThumbprint != request.ClientThumbprint)
				{
					response.Unauthorized();
					this.distributor.ConnectionFailed(
						mxRequest.SubscriberSpace,
						string.Format(
							@"The client at {0} provided a certificate with thumbprint {1}; the expected thumbprint was {2}.",
							request.ClientEndPoint,
							request.ClientThumbprint,
							expectedThumbprint),
						request.ClientEndPoint);
					return;
				}
				// Incoming messages are stored before anything is dequeued for the reply.
				this.distributor.Store(mxRequest.PublishedMessages);

				TimeSpan? replyWaitTime = null;
				// Example: 3 incoming messages with no true result gives a 300 ms wait; 0
				// messages, 5 or more, or any message returning true leaves it null.
				if (mxRequest.PublishedMessages.Length > 0 && mxRequest.PublishedMessages.Length < 5)
				{
					if (!mxRequest.PublishedMessages.Any(m => m.TryGetSupportsEagerTransferReceipt() == true))
					{
						replyWaitTime = ReplyWaitTime;
					}
				}

				// ToArray fixes the batch, so the same messages that are serialized are the ones
				// confirmed afterwards.
				Message[] dequeued = this.distributor.Dequeue(mxRequest.SubscriberSpace, request.ClientEndPoint, BatchSize, replyWaitTime).ToArray();
				MessageExchangeResponse mxResponse = new MessageExchangeResponse
				{
					PublishedMessages = dequeued
				};
				response.Headers.ContentType = "application/json";
				response.Send(s =>
				{
					StreamWriter sw = new StreamWriter(s);
					Json.Serialize(sw, mxResponse);
					sw.Flush();
				});
				// Runs only after Send returns; if sending throws, the catch records the failure
				// and this batch is not confirmed.
				this.distributor.Confirm(mxRequest.SubscriberSpace, dequeued, request.ClientEndPoint);
			}
			catch (Exception exception)
			{
				this.distributor.ConnectionFailed(mxRequest.SubscriberSpace, exception, request.ClientEndPoint);
				throw;
			}
		}
	}
}
