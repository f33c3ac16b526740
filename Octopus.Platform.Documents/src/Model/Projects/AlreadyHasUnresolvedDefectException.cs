/*
 * Declares an exception type with no members beyond those of Exception.
 */
using System;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class AlreadyHasUnresolvedDefectException : Exception { }
}
