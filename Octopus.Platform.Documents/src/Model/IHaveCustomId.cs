/*
 * Lets a document provide its own initial id instead of a generated one.
 */
namespace Octopus.Platform.Documents.Model
{
    public interface IHaveCustomId
    {
        string GetInitialCustomId();
    }
}
