/*
 * Exception raised when a requested resource is missing. Given id "users-1", the message reads
 * "The resource 'users-1' was not found."
 */
using System;

namespace Octopus.Platform.Documents.Persistence
{
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException()
            : base("The resource was not found.")
        {
        }

        public ResourceNotFoundException(string resourceId)
            : base(string.Format("The resource '{0}' was not found.", resourceId))
        {
        }
    }
}
