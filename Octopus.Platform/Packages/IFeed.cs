/*
 * A package feed seen as its id, name and URI.
 */
namespace Octopus.Platform.Packages
{
    public interface IFeed
    {
        string Id { get; }
        string Name { get; }
        string FeedUri { get; }
    }
}
