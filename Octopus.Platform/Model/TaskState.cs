/*
 * The states a task can be in, from queued and executing to its outcome.
 */
namespace Octopus.Platform.Model
{
    public enum TaskState
    {
        Queued,
        Executing,
        Failed,
        Canceled,
        TimedOut,
        Success,
        Cancelling
    }
}
