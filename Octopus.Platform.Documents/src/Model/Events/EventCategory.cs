/*
 * Kinds of event recorded against documents, from lifecycle changes to comments.
 */
namespace Octopus.Platform.Documents.Model.Events
{
    public enum EventCategory
    {
        Created,
        Modified,
        Deleted,
        DeploymentQueued,
        TaskCanceled,
        Comment
    }
}
