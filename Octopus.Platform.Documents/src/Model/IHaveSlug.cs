/*
 * Gives a document a slug that RavenDB keeps unique, ignoring letter case.
 */
using Raven.Client.UniqueConstraints;

namespace Octopus.Platform.Documents.Model
{
    public interface IHaveSlug
    {
        [UniqueConstraint(CaseInsensitive = true)]
        string Slug { get; }
    }
}
