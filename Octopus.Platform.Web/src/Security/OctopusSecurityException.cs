/*
 * Carries a denial message plus an optional HelpText that guides the user; OctopusPrincipal throws
 * it when a permission check fails.
 */
using System;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// Represents an exception thrown when the security principal does not have ability to perform the action needed
    /// </summary>
    public class OctopusSecurityException : Exception
    {
        public OctopusSecurityException(string message) : base(message) 
        {}

        public string HelpText { get; set; }
    }
}
