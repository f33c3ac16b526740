namespace Octopus.Platform.Model.BuiltInTasks
{
    /// <summary>
    /// The names of the tasks the server itself runs, and of their arguments.
    /// </summary>
    public static class BuiltInTasks
    {
        public static class Delete
        {
            public const string Name = "Delete";

            public static class Arguments
            {
                public const string DocumentId = "DocumentId";
            }
        }
    }
}
