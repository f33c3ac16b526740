namespace Octopus.Platform.Documents.Persistence.Deletion
{
    /// <summary>
    /// A document that refers to the one being deleted, and how.
    /// </summary>
    public class ReferencingDocument
    {
        public string DocumentId { get; set; }
        public string DocumentName { get; set; }
        public RelationshipIdentifier Relationship { get; set; }
    }
}
