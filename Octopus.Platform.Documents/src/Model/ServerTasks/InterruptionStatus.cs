/*
 * States of a server task interruption; Pending is zero, so it is the default.
 */
namespace Octopus.Platform.Documents.Model.ServerTasks
{
    public enum InterruptionStatus
    {
        Pending = 0,
        Submitted,
        Cancelled
    }
}
