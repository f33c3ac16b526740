/*
 * Marks an object that may be flagged as not editable.
 */
namespace Octopus.Platform.Documents.Model
{
    public interface ICouldBeReadOnly
    {
        bool IsReadOnly { get; }
    }
}
