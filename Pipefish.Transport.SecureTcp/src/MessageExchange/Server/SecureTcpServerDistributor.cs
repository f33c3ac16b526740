/*
 * Keeps one SecureClientQueue per remote subscriber space, keyed by space name, and links the
 * message store to those queues. AddEndpoint registers a space with its expected thumbprint and
 * subscribes its buffer to the store. Dequeue and Confirm hand out and settle batches, and Confirm
 * and the ConnectionFailed overloads update the status that TryGetConnectionStatus reports. A
 * single lock guards the dictionary and the status writes. A one-shot timer, rearmed after each
 * run, asks every buffer to check for expired messages every 15 seconds.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
	using Pipefish.Core;
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Threading;
	using Util;

	public class SecureTcpServerDistributor
		: IDistributor,
			IDisposable
	{
		private static readonly TimeSpan ExpiryCheckInterval = TimeSpan.FromSeconds(15);

		private readonly IMessageStore store;
		private readonly object sync = new object();
		private readonly IDictionary<string, SecureClientQueue> clientQueues = new Dictionary<string, SecureClientQueue>();

		private readonly Timer expiryCheckTimer;

		public SecureTcpServerDistributor(IMessageStore store)
		{
			if (store == null)
				throw new ArgumentNullException("store");

			this.store = store;
			// Due once after 15 seconds with no period; CheckExpiry rearms it in its finally
			// block, so runs never overlap even if one takes longer than the interval.
			this.expiryCheckTimer = new Timer(CheckExpiry, null, ExpiryCheckInterval, Timeout.InfiniteTimeSpan);
		}

		private void CheckExpiry(object state)
		{
			// Takes the same lock as endpoint changes, so the dictionary cannot change during the
			// loop.
			lock (this.sync)
			{
				try
				{
					foreach (KeyValuePair<string, SecureClientQueue> queue in this.clientQueues)
					{
						queue.Value.Buffer.CheckExpiry();
					}
				}
				catch (Exception exception)
				{
					// An exception from one buffer ends this pass for the remaining buffers, but
					// it is only logged and the checks resume at the next interval.
					Diagnostics.Log.Error(exception, "Error while checking Secure TCP Server queue message expiry.");
				}
				finally
				{
					try
					{
						// After Dispose the timer throws ObjectDisposedException here; it is
						// swallowed so a callback still running at shutdown ends quietly.
						this.expiryCheckTimer.Change(ExpiryCheckInterval, Timeout.InfiniteTimeSpan);
					}
					catch (ObjectDisposedException)
					{
					}
				}
			}
		}

		public void AddEndpoint(string remoteSpace, string thumbprint)
		{
			if (remoteSpace == null)
				throw new ArgumentNullException("remoteSpace");

			lock (this.sync)
			{
				if (this.clientQueues.ContainsKey(remoteSpace))
					throw new InvalidOperationException("Endpoint already added");

				// A null thumbprint makes the SecureClientQueue constructor throw
				// ArgumentNullException after the duplicate check and before anything is added.
				SecureClientQueue queue = new SecureClientQueue(thumbprint, new ClientBuffer(remoteSpace, this.store));
				queue.StatusMessage = "No activity has occurred on the connection yet.";
				this.clientQueues.Add(remoteSpace, queue);
				// The store is subscribed with the buffer object here, but RemoveEndpoint
				// unsubscribes it by space name.
				this.store.Subscribe(queue.Buffer);
			}
		}

		public bool RemoveEndpoint(string remoteSpace)
		{
			if (remoteSpace == null)
				throw new ArgumentNullException("remoteSpace");

			lock (this.sync)
			{
				// Removing an unknown space returns false without touching the store.
				if (this.clientQueues.Remove(remoteSpace))
				{
					this.store.Unsubscribe(remoteSpace);

					return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Dequeues a batch of buffered messages for the remote space.
		/// </summary>
		/// <param name="remoteSpace">The remote space.</param>
		/// <param name="clientEndPoint">The client end point.</param>
		/// <param name="maximum">The maximum.</param>
		/// <param name="maximumWait">The maximum wait.</param>
		public IList<Message> Dequeue(string remoteSpace, EndPoint clientEndPoint, int maximum, TimeSpan? maximumWait)
		{
			SecureClientQueue info;
			lock (this.sync)
			{
				// The indexer throws KeyNotFoundException for a space that is not registered, for
				// example one removed after the caller's Serves check.
				info = this.clientQueues[remoteSpace];
				info.StatusMessage = string.Format("A message exchange has been initiated on the connection from {0}.", clientEndPoint);
			}
			// Called outside the lock, so a wait of up to maximumWait does not block other spaces,
			// the expiry timer or status queries.
			return info.Buffer.Dequeue(maximum, maximumWait);
		}

		public void Confirm(string remoteSpace, IList<Message> delivered, EndPoint clientEndPoint)
		{
			// Each message is confirmed with the store before the lock is taken, so for an unknown
			// space the indexer below throws only after these confirmations.
			foreach (Message message in delivered)
			{
				this.store.ConfirmAccepted(message);
			}
			lock (this.sync)
			{
				SecureClientQueue info = this.clientQueues[remoteSpace];
				info.StatusMessage = string.Format("The connection is functioning normally. The client last exchanged messages from {0}.", clientEndPoint);
				info.LastSuccessfulConnectionAttempt = DateTimeOffset.Now;
				info.Buffer.ReleaseLastBatch(delivered);
			}
		}

		public void Store(IList<Message> messages)
		{
			// Stored one at a time, so a failure partway through leaves the earlier messages
			// stored.
			foreach (Message message in messages)
			{
				this.store.Store(message);
			}
		}

		public bool Serves(string remoteSpace, out string expectedThumbprint)
		{
			lock (this.sync)
			{
				// Set before the lookup so the out value is null whenever false is returned.
				expectedThumbprint = null;
				SecureClientQueue clientQueue;
				if (!this.clientQueues.TryGetValue(remoteSpace, out clientQueue))
					return false;

				expectedThumbprint = clientQueue.ClientThumbprint;
				return true;
			}
		}

		public bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status)
		{
			lock (this.sync)
			{
				SecureClientQueue clientQueue;
				if (!this.clientQueues.TryGetValue(remoteSpace, out clientQueue))
				{
					status = null;
					return false;
				}

				string statusMessage = clientQueue.StatusMessage;
				// The expired count is added only when no failure is recorded or the last success
				// is later than the last failure. With a failure but no success, the lifted
				// comparison is false. Example: 1 expired after a success appends "1 message has
				// expired while waiting...".
				if (clientQueue.Buffer.CountExpiredSinceLastSuccessfulConnection != 0
					&& (clientQueue.LastFailedConnectionAttempt == null || clientQueue.LastSuccessfulConnectionAttempt > clientQueue.LastFailedConnectionAttempt))
				{
					statusMessage += " " + string.Format(
						"{0} {1} expired while waiting for delivery since the last attempted connection.",
						clientQueue.Buffer.CountExpiredSinceLastSuccessfulConnection,
						clientQueue.Buffer.CountExpiredSinceLastSuccessfulConnection == 1 ? "message has" : "messages have");
				}
				status = new ConnectionStatus(
					"Secure TCP server",
					statusMessage,
					clientQueue.Buffer.BufferedMessageCount,
					clientQueue.Buffer.CountExpiredSinceLastSuccessfulConnection,
					clientQueue.LastSuccessfulConnectionAttempt,
					clientQueue.LastFailedConnectionAttempt,
					clientQueue.LastError);
				return true;
			}
		}

		public void ConnectionFailed(string remoteSpace, string message, EndPoint clientEndPoint)
		{
			lock (this.sync)
			{
				SecureClientQueue clientQueue;
				if (this.clientQueues.TryGetValue(remoteSpace, out clientQueue))
				{
					clientQueue.LastFailedConnectionAttempt = DateTimeOffset.Now;
					// Wraps the text in a PipefishException so both overloads leave LastError
					// holding an exception.
					clientQueue.LastError = new PipefishException(message);
					clientQueue.StatusMessage = string.Format("The last attempt to exchange messages from {0} failed.", clientEndPoint);
				}
			}
		}

		public void ConnectionFailed(
			string remoteSpace,
			Exception error,
			EndPoint clientEndPoint)
		{
			lock (this.sync)
			{
				SecureClientQueue clientQueue;
				if (this.clientQueues.TryGetValue(remoteSpace, out clientQueue))
				{
					clientQueue.LastFailedConnectionAttempt = DateTimeOffset.Now;
					clientQueue.StatusMessage = string.Format("The last attempt to exchange messages from {0} failed.", clientEndPoint);
					clientQueue.LastError = error;
				}
			}
		}

		public void Dispose()
		{
			using (ManualResetEvent waitHandle = new ManualResetEvent(false))
			{
				// Timer.Dispose with a wait handle returns true and signals the handle once queued
				// callbacks finish, so WaitOne keeps Dispose from returning while CheckExpiry is
				// still running.
				if (this.expiryCheckTimer.Dispose(waitHandle))
				{
					waitHandle.WaitOne();
				}
			}
		}
	}
}
