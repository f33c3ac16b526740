/*
 * Renders an event message as HTML by cutting it at its reference boundaries. Each reference adds
 * a cut at its start, tagged with the reference, and a cut at its end, tagged with nothing; the
 * message start and end are added as well. Consecutive cuts become segments, each passed through
 * the caller's encoder, and segments tagged with a reference are wrapped in a link to /r/ followed
 * by the document id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Octopus.Platform.Model;

namespace Octopus.Platform.Documents.Model.Events
{
    public class EventFormatter
    {
        /// <summary>
        /// Example: message "Deployed Release 1.0 to Prod" (28 characters) with one reference at
        /// start 9 and length 11 gives cuts 0, 9 (reference), 20 and 28, and output "Deployed ",
        /// then a link around "Release 1.0", then " to Prod".
        /// </summary>
        public static string ToHtml(Event @event, Func<string, string> htmlEncoder)
        {
            var builder = new StringBuilder();
            var cutIndexes = GetIndexes(@event);
            var parts = SplitAtBounds(@event.Message, cutIndexes);

            parts
                .Aggregate(builder,
                    (m, x) =>
                    {
                        var reference = x.Item2;
                        var text = htmlEncoder(x.Item1);
                        if (reference != null)
                        {
                            m.AppendFormat("<a href='/r/{0}'>{1}</a>", reference.ReferencedDocumentId, text);
                        }
                        else
                        {
                            m.Append(text);
                        }

                        return m;
                    });

            return builder.ToString();
        }

        static List<Tuple<int, EventReference>> GetIndexes(Event @event)
        {
            // Cuts keep reference order and are not sorted, so splitting relies on references
            // listed by ascending, non-overlapping offsets, as EventBuilder produces them.
            var cutIndexes = @event.MessageReferences.SelectMany(
                x => new[] { Tuple.Create(x.StartIndex, x), Tuple.Create(x.StartIndex + x.Length, (EventReference)null) })
                .ToList();

            AppendStartAndEnd(@event, cutIndexes);

            return cutIndexes;
        }

        static void AppendStartAndEnd(Event @event, IList<Tuple<int, EventReference>> cutIndexes)
        {
            // With no references nothing is added, and SplitAtBounds then returns the whole
            // message as one unlinked segment.
            if (cutIndexes.Any())
            {
                // The first cut is always a reference start, so a leading 0 is added unless that
                // reference begins the message.
                if (cutIndexes[0].Item1 != 0)
                    cutIndexes.Insert(0, Tuple.Create(0, (EventReference)null));

                var length = @event.Message.Length;
                if (cutIndexes[cutIndexes.Count - 1].Item1 != length)
                    cutIndexes.Add(Tuple.Create(length, (EventReference)null));
            }
        }

        static IEnumerable<Tuple<string, EventReference>> SplitAtBounds(string text, IList<Tuple<int, EventReference>> cutIndexes)
        {
            if (!cutIndexes.Any())
            {
                yield return Tuple.Create(text, (EventReference)null);
                yield break;
            }

            // Each segment runs from the previous cut to the current one and takes the previous
            // cut's reference, so the final cut at the message length only closes the last
            // segment.
            Tuple<int, EventReference> previousPosition = null;

            foreach (var currentPosition in cutIndexes)
            {
                if (previousPosition != null)
                {
                    string split = text.Substring(previousPosition.Item1, currentPosition.Item1 - previousPosition.Item1);

                    yield return Tuple.Create(split, previousPosition.Item2);
                }

                previousPosition = currentPosition;
            }
        }
    }
}
