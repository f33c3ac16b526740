/*
 * The minimal identity shared by documents: a string Id and Name.
 */
namespace Octopus.Platform.Documents.Model
{
    public interface IDocument
    {
        string Id { get; }
        string Name { get; }
    }
}
