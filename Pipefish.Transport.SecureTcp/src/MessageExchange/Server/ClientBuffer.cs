/*
 * Buffers messages for one remote space. Accept adds a message and wakes any waiting reader,
 * Dequeue hands out up to a maximum without removing anything, and ReleaseLastBatch removes what
 * was delivered. CheckExpiry drops messages whose expiry has passed, confirms them to the store
 * and, for tracked ones, stores a delivery-failure reply. Every access to the list goes through
 * the sync lock.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
	using Pipefish.Core;
	using Pipefish.Errors;
	using Pipefish.Messages.Delivery;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	/// <summary>
	/// Holds the messages that wait for one remote space to collect them; a dequeued batch stays
	/// buffered until it is released, so a failed exchange hands it out again.
	/// </summary>
	internal class ClientBuffer : IMessageStoreSubscription
	{
		private readonly string remoteSpace;
		private readonly IMessageStore store;
		private readonly List<Message> buffered = new List<Message>();
		private readonly object sync = new object();
		private int countExpiredSinceLastSuccessfulConnection;

		public ClientBuffer(string remoteSpace, IMessageStore store)
		{
			this.remoteSpace = remoteSpace;
			this.store = store;
		}

		public string Name
		{
			get { return this.remoteSpace; }
		}

		public bool CanAccept
		{
			get { return true; }
		}

		public int BufferedMessageCount
		{
			get { lock (this.sync) return this.buffered.Count; }
		}

		public int CountExpiredSinceLastSuccessfulConnection
		{
			get { lock (this.sync) return this.countExpiredSinceLastSuccessfulConnection; }
		}

		public void Accept(Message message)
		{
			lock (this.sync)
			{
				this.buffered.Add(message);
				// Wakes any Dequeue that is blocked in Monitor.Wait on an empty buffer.
				Monitor.PulseAll(this.sync);
			}
		}

		public bool TryRevoke(Guid messageId, out Message revokedMessage)
		{
			lock (this.sync)
			{
				revokedMessage = this.buffered.SingleOrDefault(m => m.Id == messageId);
				// A message that was already released or expired is not found, which gives false
				// and a null revokedMessage.
				return revokedMessage != null && this.buffered.Remove(revokedMessage);
			}
		}

		public IList<Message> Dequeue(int maximum, TimeSpan? maximumWait)
		{
			lock (this.sync)
			{
				// Waits only when the buffer is empty and a wait was given. The wait can end by
				// timeout, so the result may still be empty; with no maximumWait it returns at
				// once.
				if (this.buffered.Count == 0 && maximumWait.HasValue)
					Monitor.Wait(this.sync, maximumWait.Value);

				return this.buffered.Take(maximum).ToList();
			}
		}

		public void ReleaseLastBatch(IList<Message> delivered)
		{
			lock (this.sync)
			{
				// Removes only the delivered messages, so those accepted after the batch was
				// dequeued stay buffered; a delivery succeeded, so the expiry count starts again
				// from zero.
				this.buffered.RemoveAll(delivered.Contains);
				this.countExpiredSinceLastSuccessfulConnection = 0;
			}
		}

		public void CheckExpiry()
		{
			List<Message> expired;
			lock (this.sync)
			{
				var now = DateTime.UtcNow;
				expired = this.buffered.Where(m => m.TryGetExpiresAt() <= now).ToList();
				this.buffered.RemoveAll(expired.Contains);
				this.countExpiredSinceLastSuccessfulConnection += expired.Count;
			}

			// The store is called after the lock is released, so Accept and Dequeue are not held
			// up by it.
			foreach (var message in expired)
			{
				this.store.ConfirmAccepted(message);
				if (message.TryGetIsTracked() == true)
				{
					var error = new Error("The message expired before the remote machine collected it.");
					this.store.Store(message.Reply(new DeliveryFailureEvent(message, error)));
				}
			}
		}
	}
}
