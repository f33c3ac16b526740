/*
 * Stores a document holding an owner's variables and its snapshot bookkeeping. Snapshot builds a
 * frozen VariableSet with a new collection, filled by calling Duplicate on each variable. Its ID
 * is formed from the owner's ID.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Variables
{
    public class VariableSet : IHaveSnapshots, IDocument
    {
        public VariableSet()
        {
            Variables = new VariableCollection();
        }

        public string Id { get; protected set; }
        public string OwnerId { get; set; }
        public VariableCollection Variables { get; set; }

        public bool ModifiedSinceLastSnapshot { get; set; }
        public int LastSnapshotNumber { get; set; }
        public int Version { get; set; }
        public string LastSnapshotId { get; set; }

        public bool IsFrozen { get; set; }

        /// <summary>
        /// Every variable set reports the fixed document name "Variables".
        /// </summary>
        string IDocument.Name { get { return "Variables"; } }

        public object Snapshot()
        {
            // The snapshot copies the owner and last-snapshot fields and is set as frozen and
            // unmodified. Id, Version and ScopeValueDefinitions are left unset.
            var snapshot = new VariableSet
            {
                IsFrozen = true,
                OwnerId = OwnerId,
                Variables = new VariableCollection(),
                LastSnapshotNumber = LastSnapshotNumber,
                LastSnapshotId = LastSnapshotId,
                ModifiedSinceLastSnapshot = false,
            };
            foreach (var variable in Variables)
            {
                var copy = variable.Duplicate();
                snapshot.Variables.Add(copy);
            }
            return snapshot;
        }

        public List<ScopeValueDefinition> ScopeValueDefinitions { get; set; }

        public static string GetIdForOwner(string ownerId)
        {
            // An owner ID of "projects-1" gives "variableset-projects-1".
            return "variableset-" + ownerId;
        }

        public static string GetIdForOwner(IDocument owner)
        {
            return GetIdForOwner(owner.Id);
        }
    }
}
