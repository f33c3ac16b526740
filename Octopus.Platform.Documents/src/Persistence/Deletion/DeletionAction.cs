namespace Octopus.Platform.Documents.Persistence.Deletion
{
    public enum DeletionAction
    {
        /// <summary>
        /// Stop the deletion (throw)
        /// </summary>
        VetoDeletion,

        /// <summary>
        /// Allow the deletion, but that document/resource will take care of any removals as a special case.
        /// e.g. a Project may have its releases moved to a new project, or a Machine's WorkItems may have
        /// their status altered depending on it's role.
        /// It's up to the deletion handler to also remove those links
        /// </summary>
        SpecialAction,

        /// <summary>
        /// An implicit deletion; no further deletion checks required
        /// e.g. A project's releases will be deleted. It will be assumed that this deletion has been checked
        /// and the release has no other deletion constraints against
        /// </summary>
        ImplicitlyDelete
    }
}
