/*
 * A versioned document that can be snapshotted, tracking its last snapshot number and id, a
 * modified flag and a frozen flag.
 */
namespace Octopus.Platform.Documents.Model
{
    public interface IHaveSnapshots : IDocument
    {
        bool ModifiedSinceLastSnapshot { get; set; }
        int LastSnapshotNumber { get; set; }
        string LastSnapshotId { get; set; }
        bool IsFrozen { get; set; }
        int Version { get; set; }

        object Snapshot();
    }
}
