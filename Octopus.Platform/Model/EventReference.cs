namespace Octopus.Platform.Model
{
    /// <summary>
    /// A span of an event's message that names a document.
    /// </summary>
    public class EventReference
    {
        public EventReference(string referencedDocumentId, int startIndex, int length)
        {
            ReferencedDocumentId = referencedDocumentId;
            StartIndex = startIndex;
            Length = length;
        }

        public string ReferencedDocumentId { get; private set; }
        public int StartIndex { get; private set; }
        public int Length { get; private set; }
    }
}
