// Stand-in for the Pipefish core library: actors, messages with their headers (expiry, tracking,
// flags) and replies, errors, and the delivery failure event.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Pipefish.Core;
using Pipefish.Errors;

namespace Pipefish.Core
{
    public interface IMessage { }

    public class ActorId
    {
        public ActorId(string name, string space)
        {
            Name = name;
            Space = space;
        }

        public string Name { get; private set; }
        public string Space { get; private set; }

        public override string ToString() { return Name + "@" + Space; }
    }

    public class Message
    {
        const string ExpiresAtHeader = "Expires-At";
        const string IsTrackedHeader = "Is-Tracked";
        const string InReplyToHeader = "In-Reply-To";

        public Message(ActorId from, ActorId to, IMessage body)
        {
            Id = Guid.NewGuid();
            From = from;
            To = to;
            Body = body;
            Headers = new Dictionary<string, string>();
        }

        [JsonConstructor]
        Message() { }

        [JsonProperty]
        public Guid Id { get; private set; }
        [JsonProperty]
        public ActorId From { get; private set; }
        [JsonProperty]
        public ActorId To { get; private set; }
        [JsonProperty]
        public Dictionary<string, string> Headers { get; private set; }
        [JsonProperty]
        public IMessage Body { get; private set; }

        public Message Reply(IMessage body)
        {
            var reply = new Message(To, From, body);
            reply.Headers[InReplyToHeader] = Id.ToString();
            return reply;
        }

        public void SetHeaderFlag(string name, bool value) { Headers[name] = value.ToString(); }

        public bool? TryGetHeaderFlag(string name)
        {
            string value;
            bool flag;
            return Headers.TryGetValue(name, out value) && bool.TryParse(value, out flag) ? flag : (bool?)null;
        }

        public void SetExpiresAt(DateTime expiresAtUtc) { Headers[ExpiresAtHeader] = expiresAtUtc.ToUniversalTime().ToString("o"); }

        public DateTime? TryGetExpiresAt()
        {
            string value;
            return Headers.TryGetValue(ExpiresAtHeader, out value)
                ? DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : (DateTime?)null;
        }

        public void SetIsTracked(bool isTracked) { SetHeaderFlag(IsTrackedHeader, isTracked); }

        public bool? TryGetIsTracked() { return TryGetHeaderFlag(IsTrackedHeader); }
    }
}

namespace Pipefish.Errors
{
    public class Error
    {
        public Error(string message, string detail = null)
        {
            Message = message;
            Detail = detail;
        }

        public string Message { get; private set; }
        public string Detail { get; private set; }
    }
}

namespace Pipefish.Exceptions
{
    public static class ExceptionExtensions
    {
        public static Error ToError(this Exception exception, string message)
        {
            return new Error(message, exception == null ? null : exception.ToString());
        }
    }
}

namespace Pipefish.Messages.Delivery
{
    public class DeliveryFailureEvent : IMessage
    {
        public DeliveryFailureEvent(Message failedMessage, Error error)
        {
            FailedMessage = failedMessage;
            Error = error;
        }

        public Message FailedMessage { get; private set; }
        public Error Error { get; private set; }
    }
}
