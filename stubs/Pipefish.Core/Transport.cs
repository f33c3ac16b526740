// Stand-in for the Pipefish core library: connection status, distributors, and the in-memory
// message store that routes each message to the subscription of its destination space and keeps
// it until it is confirmed.
using System;
using System.Collections.Generic;
using System.Linq;
using Pipefish.Core;

namespace Pipefish.Transport
{
    public class ConnectionStatus
    {
        public ConnectionStatus(string channelDescription, string statusMessage, int bufferedMessageCount,
            int countExpiredSinceLastSuccessfulConnection, DateTimeOffset? lastSuccessfulConnectionAttempt,
            DateTimeOffset? lastFailedConnectionAttempt, Exception lastError)
        {
            ChannelDescription = channelDescription;
            StatusMessage = statusMessage;
            BufferedMessageCount = bufferedMessageCount;
            CountExpiredSinceLastSuccessfulConnection = countExpiredSinceLastSuccessfulConnection;
            LastSuccessfulConnectionAttempt = lastSuccessfulConnectionAttempt;
            LastFailedConnectionAttempt = lastFailedConnectionAttempt;
            LastError = lastError;
        }

        public string ChannelDescription { get; private set; }
        public string StatusMessage { get; private set; }
        public int BufferedMessageCount { get; private set; }
        public int CountExpiredSinceLastSuccessfulConnection { get; private set; }
        public DateTimeOffset? LastSuccessfulConnectionAttempt { get; private set; }
        public DateTimeOffset? LastFailedConnectionAttempt { get; private set; }
        public Exception LastError { get; private set; }

        public bool HasStarted
        {
            get { return LastSuccessfulConnectionAttempt.HasValue || LastFailedConnectionAttempt.HasValue; }
        }

        public bool IsConnected
        {
            get { return LastSuccessfulConnectionAttempt.HasValue && (!LastFailedConnectionAttempt.HasValue || LastSuccessfulConnectionAttempt > LastFailedConnectionAttempt); }
        }
    }

    public interface IDistributor
    {
        bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status);
    }

    public interface IMessageStoreSubscription
    {
        string Name { get; }
        bool CanAccept { get; }
        void Accept(Message message);
        bool TryRevoke(Guid messageId, out Message revokedMessage);
    }

    public interface IMessageStore
    {
        void Subscribe(IMessageStoreSubscription subscription);
        void Unsubscribe(string name);
        void Store(Message message);
        void ConfirmAccepted(Message message);
    }

    public class InMemoryMessageStore : IMessageStore
    {
        readonly object sync = new object();
        readonly Dictionary<string, IMessageStoreSubscription> subscriptions = new Dictionary<string, IMessageStoreSubscription>(StringComparer.OrdinalIgnoreCase);
        readonly List<Message> unconfirmed = new List<Message>();
        readonly HashSet<Guid> handedOn = new HashSet<Guid>();

        public void Subscribe(IMessageStoreSubscription subscription)
        {
            lock (sync)
            {
                subscriptions.Add(subscription.Name, subscription);
            }
            HandOn(subscription.Name);
        }

        public void Unsubscribe(string name)
        {
            lock (sync)
            {
                subscriptions.Remove(name);
                foreach (var message in unconfirmed.Where(m => IsFor(m, name)))
                    handedOn.Remove(message.Id);
            }
        }

        public void Store(Message message)
        {
            lock (sync)
            {
                unconfirmed.Add(message);
            }
            HandOn(message.To.Space);
        }

        public void ConfirmAccepted(Message message)
        {
            lock (sync)
            {
                unconfirmed.RemoveAll(m => m.Id == message.Id);
                handedOn.Remove(message.Id);
            }
        }

        /// <summary>
        /// Takes back a message not yet confirmed, where the subscription holding it lets it go.
        /// </summary>
        public bool Revoke(Guid messageId)
        {
            IMessageStoreSubscription subscription;
            Message message;
            lock (sync)
            {
                message = unconfirmed.SingleOrDefault(m => m.Id == messageId);
                if (message == null || !subscriptions.TryGetValue(message.To.Space, out subscription)) return false;
            }
            Message revoked;
            if (!subscription.TryRevoke(messageId, out revoked)) return false;
            ConfirmAccepted(message);
            return true;
        }

        /// <summary>
        /// The messages stored for a space and not yet confirmed.
        /// </summary>
        public IList<Message> GetUnconfirmed(string space)
        {
            lock (sync)
            {
                return unconfirmed.Where(m => IsFor(m, space)).ToList();
            }
        }

        void HandOn(string space)
        {
            IMessageStoreSubscription subscription;
            List<Message> messages;
            lock (sync)
            {
                if (!subscriptions.TryGetValue(space, out subscription) || !subscription.CanAccept) return;
                messages = unconfirmed.Where(m => IsFor(m, space) && handedOn.Add(m.Id)).ToList();
            }
            foreach (var message in messages)
                subscription.Accept(message);
        }

        static bool IsFor(Message message, string space)
        {
            return string.Equals(message.To.Space, space, StringComparison.OrdinalIgnoreCase);
        }
    }
}
