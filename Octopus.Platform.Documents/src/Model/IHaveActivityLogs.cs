/*
 * Exposes the correlation ids that link an object to its activity logs.
 */
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Model
{
    public interface IHaveActivityLogs
    {
        IEnumerable<string> CorrelationIds { get; }
    }
}
