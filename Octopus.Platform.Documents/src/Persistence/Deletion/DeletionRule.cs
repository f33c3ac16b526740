/*
 * Describes how one kind of document relationship is handled on deletion. It pairs a relationship
 * identifier with a deletion action, an explanation, a formatter for the referencing documents,
 * and an optional special-case action. All of these are fixed at construction and exposed as
 * read-only properties.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Persistence.Deletion
{
    public class DeletionRule
    {
        private readonly RelationshipIdentifier relationshipIdentifier;
        private readonly DeletionAction deletionAction;
        private readonly string explanation;
        private readonly Action<DeletionContext> specialCaseAction;
        private readonly Func<IEnumerable<ReferencingDocument>, string> formatter;

        public DeletionRule(RelationshipIdentifier relationshipIdentifier, DeletionAction deletionAction, string explanation,
            Func<IEnumerable<ReferencingDocument>, string> formatter, Action<DeletionContext> specialCaseAction)
        {
            this.relationshipIdentifier = relationshipIdentifier;
            this.deletionAction = deletionAction;
            this.explanation = explanation;
            this.specialCaseAction = specialCaseAction;
            // A null formatter is replaced by one that returns an empty string, so callers can
            // invoke Formatter without a null check.
            this.formatter = formatter ?? (r => string.Empty);
        }

        public RelationshipIdentifier RelationshipIdentifier
        {
            get { return relationshipIdentifier; }
        }

        public DeletionAction DeletionAction
        {
            get { return deletionAction; }
        }

        public string Explanation
        {
            get { return explanation; }
        }

        public Func<IEnumerable<ReferencingDocument>, string> Formatter
        {
            get { return formatter; }
        }

        public void ExecuteSpecialCase(DeletionContext context)
        {
            // A rule built without a special-case action does nothing here.
            if (specialCaseAction == null) return;

            specialCaseAction.Invoke(context);
        }
    }
}
