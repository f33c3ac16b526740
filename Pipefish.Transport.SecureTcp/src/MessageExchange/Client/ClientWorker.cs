/*
 * Runs one dedicated thread per remote space that moves outgoing messages to a remote
 * message-exchange endpoint. Other threads call Accept to queue messages and TryRevoke to withdraw
 * them. On each pass the loop holds a semaphore, drains the queue into allOutgoing, and skips work
 * while an error pause lasts. It exchanges when a poll falls due, when the last pass moved data,
 * or when messages are pending. Failures are logged, start a one-second pause, and expire overdue
 * messages; tracked ones get a delivery-failure reply. A status snapshot is rebuilt after every
 * pass, and GetStatus returns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Pipefish.Core;
using Pipefish.Exceptions;
using Pipefish.Messages.Delivery;
using Pipefish.Diagnostics;
using Pipefish.Errors;
using Pipefish.Util;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Util;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
    internal sealed partial class ClientWorker : IPollingConnection, IDisposable, IMessageStoreSubscription
    {
        /// <summary>
        /// The longest idle wait between passes; Accept signals inputQueueReady, which cuts the
        /// wait short.
        /// </summary>
        private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100.0);
        private static readonly TimeSpan MinimumErrorInterval = TimeSpan.FromSeconds(1.0);

        private const int BatchSize = 10;
        private const string ProtocolVersionSlug = "/v1";

        private readonly Uri remoteMx;
        private readonly string localSpace;
        private readonly X509Certificate2 clientCertificate;
        private readonly string remoteSpace;
        private readonly string remoteServerThumbprint;
        private readonly IMessageStore messageStore;
        /// <summary>
        /// Filled by Accept on any thread, and moved into allOutgoing only by DrainInput on the
        /// worker thread.
        /// </summary>
        private readonly ConcurrentQueue<Message> inputQueue = new ConcurrentQueue<Message>();
        private readonly AutoResetEvent inputQueueReady = new AutoResetEvent(false);
        /// <summary>
        /// A one-slot semaphore used as a lock around allOutgoing, shared by the worker loop and
        /// TryRevoke.
        /// </summary>
        private readonly Semaphore syncOutgoingRevocation = new Semaphore(1, 1);
        private readonly List<Message> allOutgoing = new List<Message>();
        /// <summary>
        /// Guards pollSeq, because SetPollingSequence and GetPollingSequence may run on other
        /// threads.
        /// </summary>
        private readonly object syncPollSeq = new object();

        /// <summary>
        /// Dispose sets stopping and spins until the loop clears running.
        /// </summary>
        private volatile bool running;
        private volatile bool stopping;
        private ConnectionStatus status;
        private DateTime lastExchangeUtc;
        private Exception currentError;
        private DateTime? errorPauseUntil;
        private Exception lastError;
        private DateTimeOffset? lastSuccessfulExchange;
        private DateTimeOffset? lastFailedExchange;
        /// <summary>
        /// Counts messages expired during failures; DescribeStatus resets it once a success is
        /// newer than the last failure.
        /// </summary>
        private int countExpiredSinceSuccessfulConnection;
        /// <summary>
        /// The top of the stack is the current interval; the bottom one is never popped, so it
        /// repeats.
        /// </summary>
        private Stack<TimeSpan> pollSeq;

        public ClientWorker(string localSpace, X509Certificate2 clientCertificate, string remoteSpace, string remoteServerThumbprint, Uri remoteApiRoot, IMessageStore messageStore, IList<TimeSpan> pollingSequence)
        {
            if (localSpace == null) throw new ArgumentNullException("localSpace");
            if (clientCertificate == null) throw new ArgumentNullException("clientCertificate");
            if (remoteSpace == null) throw new ArgumentNullException("remoteSpace");
            if (remoteServerThumbprint == null) throw new ArgumentNullException("remoteServerThumbprint");
            if (remoteApiRoot == null) throw new ArgumentNullException("remoteApiRoot");
            if (messageStore == null) throw new ArgumentNullException("messageStore");
            if (pollingSequence == null) throw new ArgumentNullException("pollingSequence");
            remoteMx = new Uri(remoteApiRoot + "mx" + ProtocolVersionSlug);
            this.localSpace = localSpace;
            this.clientCertificate = clientCertificate;
            this.remoteSpace = remoteSpace;
            this.remoteServerThumbprint = remoteServerThumbprint;
            this.messageStore = messageStore;
            // An empty sequence throws here, before the thread starts.
            SetPollingSequence(pollingSequence);
            lastExchangeUtc = DateTime.UtcNow;

            var workerThread = new Thread(Run);
            running = true;
            workerThread.Start();
            status = DescribeStatus();
        }

        /// <summary>
        /// Builds the snapshot from the timestamps and the polling head. For example, with a
        /// 10-second head and the last exchange 4 seconds ago, it reports the next poll in about 6
        /// seconds. When an error pause ends later than that, it reports the retry wait instead.
        /// </summary>
        private ConnectionStatus DescribeStatus()
        {
            string statusText;
            if (!lastFailedExchange.HasValue && !lastSuccessfulExchange.HasValue)
            {
                statusText = "The connection hasn't attempted to exchange messages yet.";
            }
            else if (lastSuccessfulExchange.HasValue
                     && (!lastFailedExchange.HasValue || lastSuccessfulExchange > lastFailedExchange))
            {
                // A side effect: a success that is newer than every failure resets the expiry
                // counter.
                countExpiredSinceSuccessfulConnection = 0;
                statusText = "The connection is functioning normally.";
            }
            else
            {
                statusText = "The last attempt to exchange messages failed.";
            }

            TimeSpan pollingSequenceHead;
            lock (syncPollSeq)
            {
                pollingSequenceHead = pollSeq.Peek();
            }

            var nextPollDue = lastExchangeUtc + pollingSequenceHead;
            var timeUntilPoll = nextPollDue - DateTime.UtcNow;
            if (pollingSequenceHead == Timeout.InfiniteTimeSpan)
            {
                statusText += " The connection is idle and won't poll until an outgoing message is sent.";
            }
            else if (!errorPauseUntil.HasValue || nextPollDue >= errorPauseUntil)
            {
                statusText += string.Format(" The next scheduled poll is due in {0}.", Format.Moment(timeUntilPoll));
            }
            else
            {
                var timeUntilRetry = errorPauseUntil.Value - DateTime.UtcNow;
                statusText += string.Format(" The connection will wait for {0} before trying again.", Format.Moment(timeUntilRetry));
            }

            return new ConnectionStatus("Secure TCP connection to " + remoteMx,
                statusText,
                allOutgoing.Count,
                countExpiredSinceSuccessfulConnection,
                lastSuccessfulExchange,
                lastFailedExchange,
                lastError);
        }

        private void Run()
        {
            bool hadActivityLastTime = false;
            Exception previousError = null;

            while (!stopping)
            {
                bool didTransfer = false;
                try
                {
                    // Held for the whole pass, so TryRevoke cannot change allOutgoing during an
                    // exchange. The catch runs before the finally, so error handling is covered
                    // too.
                    syncOutgoingRevocation.WaitOne();
                    DrainInput();
                    // Captured before ProcessErrorPause clears currentError, so an error that
                    // repeats can be logged at debug level only.
                    previousError = currentError;

                    if (!ProcessErrorPause())
                    {
                        // NextPoll is evaluated first on every pass, so a due poll advances the
                        // sequence even when messages are also pending.
                        if (NextPoll() || hadActivityLastTime || HasOutgoing)
                        {
                            didTransfer = PerformExchange();
                            lastExchangeUtc = DateTime.UtcNow;
                            // Reached only when PerformExchange does not throw.
                            lastSuccessfulExchange = DateTimeOffset.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error with the same type and message as the one from the previous pass is
                    // logged at debug level to avoid repeated error entries.
                    if (previousError != null && previousError.GetType() == ex.GetType() && previousError.Message == ex.Message)
                    {
                        Log.DebugFormat("Error {0} still raised when posting to {1}", ex.Message, remoteMx);
                    }
                    else
                    {
                        Log.Error(ex, "Error posting to: " + remoteMx);
                    }

                    SetPauseOnError(ex);
                }
                finally
                {
                    // Releases the semaphore before refreshing status, so a pending TryRevoke is
                    // not delayed by DescribeStatus.
                    syncOutgoingRevocation.Release();
                    status = DescribeStatus();
                }

                // After a transfer the loop runs again at once, which lets traffic flow without
                // waiting for a tick.
                if (!didTransfer)
                {
                    inputQueueReady.WaitOne(TickInterval);
                }

                hadActivityLastTime = didTransfer;
            }
            running = false;
        }

        /// <summary>
        /// Starts a one-second pause measured from now, and expires overdue messages right away.
        /// </summary>
        private void SetPauseOnError(Exception error)
        {
            currentError = lastError = error;
            lastFailedExchange = DateTimeOffset.Now;
            errorPauseUntil = DateTime.UtcNow + MinimumErrorInterval;
            ExpireOnError(error);
        }

        /// <summary>
        /// While the pause lasts, each pass still expires overdue messages and returns true, so no
        /// exchange is tried. Afterwards the error is cleared and exchanges resume.
        /// </summary>
        private bool ProcessErrorPause()
        {
            if (errorPauseUntil.HasValue && errorPauseUntil.Value > DateTime.UtcNow)
            {
                ExpireOnError(currentError);
                return true;
            }
            errorPauseUntil = null;
            currentError = null;
            return false;
        }

        private void ExpireOnError(Exception exception)
        {
            var now = DateTime.UtcNow;
            // ToList makes a copy, so removing from allOutgoing does not disturb the enumeration.
            var messagesThatExpired = allOutgoing.Where(m => m.TryGetExpiresAt() <= now).ToList();
            foreach (var expiredMessage in messagesThatExpired)
            {
                allOutgoing.Remove(expiredMessage);
                // Expired messages are confirmed to the store. Only tracked ones also get a
                // DeliveryFailureEvent reply stored for the sender.
                messageStore.ConfirmAccepted(expiredMessage);
                countExpiredSinceSuccessfulConnection++;
                var isTracked = expiredMessage.TryGetIsTracked();
                if (isTracked.HasValue && isTracked.Value)
                {
                    var deliveryFailureEvent = new DeliveryFailureEvent(expiredMessage, exception.ToError("The remote machine could not be reached."));
                    var responseMessage = expiredMessage.Reply(deliveryFailureEvent);
                    messageStore.Store(responseMessage);
                }
            }
        }

        private bool HasOutgoing
        {
            get { return 0 != allOutgoing.Count; }
        }

        private void DrainInput()
        {
            // Taking the count first bounds the drain; messages that arrive meanwhile wait for the
            // next pass.
            var count = inputQueue.Count;
            for (var i = 0; i < count; i++)
            {
                Message message;
                if (!inputQueue.TryDequeue(out message))
                {
                    return;
                }
                allOutgoing.Add(message);
            }
        }

        /// <summary>
        /// Returns true when the head interval has passed since the last exchange, then advances to
        /// the next interval unless only the last remains. For example, [1s, 5s, 30s] polls after 1
        /// s, then 5 s, then every 30 s. An infinite head never comes due by time.
        /// </summary>
        private bool NextPoll()
        {
            lock (syncPollSeq)
            {
                var head = pollSeq.Peek();
                if (head == Timeout.InfiniteTimeSpan)
                {
                    return false;
                }

                var timeSinceLast = DateTime.UtcNow - lastExchangeUtc;
                if (timeSinceLast < head)
                {
                    return false;
                }

                // once we reach a poll, we remember only how to repeat it from now on;
                // repeat the last interval indefinitely.
                if (pollSeq.Count > 1)
                {
                    pollSeq.Pop();
                }

                return true;
            }
        }

        /// <summary>
        /// A flag value of null or false both skip the message. Each receipt comes from an
        /// anonymous actor in the sender's space and goes back to the sender, carrying the original
        /// message's id.
        /// </summary>
        private static List<Message> CreateTransferReceipts(IEnumerable<Message> outgoing)
        {
            return outgoing.Where(o => o.TryGetSupportsEagerTransferReceipt() == true)
                .Select(o => new Message(new ActorId("Anonymous", o.From.Space), o.From,
                    new EagerTransferReceipt(o.Id)))
                .ToList();
        }

        /// <summary>
        /// Logs the first three intervals; five intervals, for example, log as "a, b, c... (5
        /// intervals)". Replacing the sequence restarts its progress.
        /// </summary>
        public void SetPollingSequence(IList<TimeSpan> pollingSequence)
        {
            string description;
            lock (syncPollSeq)
            {
                description = string.Join(", ", pollingSequence.Take(3));
                if (pollingSequence.Count > 3)
                {
                    description += "... (" + pollingSequence.Count + " intervals)";
                }
                Log.Debug("Polling sequence for " + remoteMx + " now: " + description);
                if (!pollingSequence.Any())
                {
                    // Thrown after logging; the previous pollSeq stays in place.
                    throw new ArgumentException("Polling sequence must be non-empty (include Timeout.InfiniteTimeSpan to never poll)");
                }
                // Reversing before pushing puts the first interval on top of the stack.
                pollSeq = new Stack<TimeSpan>(pollingSequence.Reverse());
            }
        }

        /// <summary>
        /// A stack enumerates from the top, so this returns the intervals not yet passed, in their
        /// original order.
        /// </summary>
        public IList<TimeSpan> GetPollingSequence()
        {
            lock (syncPollSeq)
            {
                return new List<TimeSpan>(pollSeq);
            }
        }

        /// <summary>
        /// Waits until the loop exits. That can take an in-flight exchange plus one tick wait.
        /// </summary>
        public void Dispose()
        {
            stopping = true;
            while (running)
            {
                Thread.Sleep(20);
            }
        }

        //----- IMessageStoreSubscription -----//

        public string Name
        {
            // The distributor unsubscribes by remote space, and this name is what it matches.
            get { return remoteSpace; }
        }

        /// <summary>
        /// Turns false as soon as Dispose begins.
        /// </summary>
        public bool CanAccept
        {
            get { return !stopping; }
        }

        public void Accept(Message message)
        {
            // Enqueue comes before Set, so the woken loop finds the message when it drains.
            inputQueue.Enqueue(message);
            inputQueueReady.Set();
        }

        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            try
            {
                // Blocks while an exchange is in progress.
                syncOutgoingRevocation.WaitOne();
                // SingleOrDefault throws if two outgoing messages share the id.
                var revoked = allOutgoing.SingleOrDefault(m => m.Id == messageId);
                if (revoked != null)
                {
                    // Rebuilds the list without the revoked instance, compared by reference.
                    var remaining = new Queue<Message>(allOutgoing.Where(m => m != revoked));
                    allOutgoing.Clear();
                    allOutgoing.AddRange(remaining);
                    Log.Debug("Secure TCP client worker dropping revoked message " + messageId);
                    revokedMessage = revoked;
                    return true;
                }
                revokedMessage = null;
                return false;
            }
            finally
            {
                syncOutgoingRevocation.Release();
            }
        }

        public ConnectionStatus GetStatus()
        {
            // The snapshot from the last pass, so it can be up to one pass old.
            return status;
        }
    }
}
