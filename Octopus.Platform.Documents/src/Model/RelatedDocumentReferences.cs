/*
 * Sets a document's EnvironmentId and ProjectId from its related document ids by picking the
 * single id that falls in each group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Platform.Documents.Model
{
    internal static class RelatedDocumentReferences
    {
        public static void Update(IReferenceRelatedDocuments document)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            // With no list at all, both ids are cleared rather than left with old values.
            if (document.RelatedDocumentIds == null)
            {
                document.ProjectId = null;
                document.EnvironmentId = null;
                return;
            }

            document.EnvironmentId = GetSingleGroupEntry(document.RelatedDocumentIds, "environments");
            document.ProjectId = GetSingleGroupEntry(document.RelatedDocumentIds, "projects");
        }

        private static string GetSingleGroupEntry(IEnumerable<string> relatedDocumentIds, string group)
        {
            // SingleOrDefault returns null when no id is in the group and throws
            // InvalidOperationException when two are, for example two project ids. The group
            // comparison ignores case.
            return relatedDocumentIds.SingleOrDefault(id =>
            {
                string idGroup, shortId;
                DocumentIdParser.Split(id, out idGroup, out shortId);
                return idGroup.Equals(group, StringComparison.InvariantCultureIgnoreCase);
            });
        }
    }
}
