/*
 * Builds audit events fluently: EventBuilder collects message text, character ranges in that text
 * linked to documents, extra related document ids, a comment and the acting user. Build then
 * copies these into a new Event. Every linked range's document id is also added to
 * RelatedDocumentIds, so the event relates to each document it mentions as well as those given
 * through AlsoRelatesTo. EventFormatter later reads the ranges back to render the links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Platform.Model;
using Octopus.Platform.Util;

namespace Octopus.Platform.Documents.Model.Events
{
    public class Event : IReferenceRelatedDocuments
    {
        /// <summary>
        /// Occurred is stamped here, so an event made by EventBuilder carries the time Build ran,
        /// not the time the builder was created; IdentityEstablishedWith starts at a fixed default
        /// that callers can overwrite.
        /// </summary>
        public Event()
        {
            RelatedDocumentIds = new ReferenceCollection();
            Occurred = DateTimeOffset.UtcNow;
            MessageReferences = new List<EventReference>();
            IdentityEstablishedWith = "Command-line or tools";
        }

        public string Id { get; protected set; }

        public ReferenceCollection RelatedDocumentIds { get; private set; }

        public string ProjectId { get; set; }

        public string EnvironmentId { get; set; }

        public EventCategory Category { get; set; }

        public string UserId { get; set; }

        public string Username { get; set; }

        public DateTimeOffset Occurred { get; set; }

        public string Message { get; set; }

        public List<EventReference> MessageReferences { get; private set; }

        public string Comments { get; set; }

        public string Details { get; set; }

        public string IdentityEstablishedWith { get; set; }

        public static EventBuilder Build(EventCategory category)
        {
            return new EventBuilder(category);
        }
    }

    public class EventBuilder
    {
        readonly EventCategory category;
        readonly List<EventReference> references = new List<EventReference>();
        /// <summary>
        /// Case-insensitive, so ids that differ only in letter case are kept once.
        /// </summary>
        readonly HashSet<string> additionalReferences =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        readonly StringBuilder messageBuilder = new StringBuilder();

        string comments;
        string username;
        string userId;

        public EventBuilder(EventCategory category)
        {
            this.category = category;
        }

        public EventBuilder Append(string message)
        {
            messageBuilder.Append(message);
            return this;
        }

        /// <summary>
        /// The start is the message length before appending, so after Append("Deployed ") (9
        /// characters) AppendReference("Release 1.0", "releases-1") records start 9 and length 11;
        /// displayText must not be null because its Length is read.
        /// </summary>
        public EventBuilder AppendReference(string displayText, string documentId)
        {
            var length = messageBuilder.Length;
            messageBuilder.Append(displayText);
            references.Add(new EventReference(documentId, length, displayText.Length));

            return this;
        }

        public EventBuilder AlsoRelatesTo(string documentId)
        {
            additionalReferences.Add(documentId);
            return this;
        }

        public EventBuilder AlsoRelatesTo(ReferenceCollection relatedDocumentIds)
        {
            foreach (var documentId in relatedDocumentIds)
            {
                additionalReferences.Add(documentId);
            }

            return this;
        }

        public EventBuilder WithComment(string comment)
        {
            comments = comment;
            return this;
        }

        public EventBuilder By(string responsibleUsername, string responsibleUserId)
        {
            userId = responsibleUserId;
            username = responsibleUsername;
            return this;
        }

        /// <summary>
        /// Each conversion calls Build and yields a separate Event with its own timestamp; the
        /// builder keeps its state, so converting twice gives two events with the same content.
        /// </summary>
        public static implicit operator Event(EventBuilder builder)
        {
            return builder.Build();
        }

        public Event Build()
        {
            var @event = new Event();

            @event.Username = username;
            @event.UserId = userId;
            @event.Category = category;
            @event.Comments = comments;
            @event.Message = messageBuilder.ToString();
            @event.MessageReferences.AddRange(references);

            // Ids from AlsoRelatesTo go in first, then the document id of each inline reference in
            // the order appended; the inline ids do not pass through the case-insensitive set.
            @event.RelatedDocumentIds.AddRange(additionalReferences);
            @event.RelatedDocumentIds.AddRange(references.Select(r => r.ReferencedDocumentId));

            RelatedDocumentReferences.Update(@event);

            return @event;
        }
    }
}
