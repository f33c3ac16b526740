using System;
using System.Collections.Generic;
using Raven.Abstractions.Data;
using Raven.Abstractions.Extensions;
using Raven.Abstractions.MEF;
using Raven.Database;
using Raven.Database.Config;
using Raven.Database.Impl;
using Raven.Database.Impl.DTC;
using Raven.Database.Plugins;
using Raven.Database.Storage;
using Raven.Json.Linq;
using Raven.Munin;

namespace Octopus.Server
{
    /// <summary>
    /// The store's storage as its background work sees it. In RavenDB's munin storage, a batch under
    /// DisableBatchNesting (the task that touches documents with missing references runs one inside its own
    /// batch) drops the outer batch's tables from its thread as well as its own. The outer batch then commits
    /// into a copy of the tables, and a transaction that another thread had begun before puts the old tables
    /// back when it commits, losing what was committed since: this gives the outer batch its tables back.
    /// </summary>
    public class NestedBatchStorage : ITransactionalStorage
    {
        readonly ITransactionalStorage storage;

        public NestedBatchStorage(ITransactionalStorage storage)
        {
            this.storage = storage;
        }

        public IDisposable DisableBatchNesting()
        {
            var managed = storage as Raven.Storage.Managed.TransactionalStorage;
            var source = managed == null ? null : (AbstractPersistentSource)managed.PersistenceSource;
            var outer = source == null ? null : source.CurrentStates;
            var nesting = storage.DisableBatchNesting();
            return new DisposableAction(() =>
            {
                nesting.Dispose();
                if (outer != null && source.CurrentStates == null) source.CurrentStates = outer;
            });
        }

        public Guid Id { get { return storage.Id; } }
        public string FriendlyName { get { return storage.FriendlyName; } }
        public bool IsAlreadyInBatch { get { return storage.IsAlreadyInBatch; } }
        public void Batch(Action<IStorageActionsAccessor> action) { storage.Batch(action); }
        public void ExecuteImmediatelyOrRegisterForSynchronization(Action action) { storage.ExecuteImmediatelyOrRegisterForSynchronization(action); }
        public bool Initialize(IUuidGenerator generator, OrderedPartCollection<AbstractDocumentCodec> documentCodecs) { return storage.Initialize(generator, documentCodecs); }
        public void StartBackupOperation(DocumentDatabase database, string backupDestinationDirectory, bool incrementalBackup, DatabaseDocument documentDatabase) { storage.StartBackupOperation(database, backupDestinationDirectory, incrementalBackup, documentDatabase); }
        public void Restore(string backupLocation, string databaseLocation, Action<string> output, bool defrag) { storage.Restore(backupLocation, databaseLocation, output, defrag); }
        public long GetDatabaseSizeInBytes() { return storage.GetDatabaseSizeInBytes(); }
        public long GetDatabaseCacheSizeInBytes() { return storage.GetDatabaseCacheSizeInBytes(); }
        public long GetDatabaseTransactionVersionSizeInBytes() { return storage.GetDatabaseTransactionVersionSizeInBytes(); }
        public bool HandleException(Exception exception) { return storage.HandleException(exception); }
        public void Compact(InMemoryRavenConfiguration configuration) { storage.Compact(configuration); }
        public Guid ChangeId() { return storage.ChangeId(); }
        public void ClearCaches() { storage.ClearCaches(); }
        public void DumpAllStorageTables() { storage.DumpAllStorageTables(); }
        public InFlightTransactionalState GetInFlightTransactionalState(Func<string, Etag, RavenJObject, RavenJObject, TransactionInformation, PutResult> put, Func<string, Etag, TransactionInformation, bool> delete) { return storage.GetInFlightTransactionalState(put, delete); }
        public IList<string> ComputeDetailedStorageInformation() { return storage.ComputeDetailedStorageInformation(); }
        public void Dispose() { storage.Dispose(); }

        /// <summary>
        /// Loaded by the database: puts the storage under its background work before that work starts.
        /// </summary>
        public class Installer : IStartupTask
        {
            public void Execute(DocumentDatabase database)
            {
                database.WorkContext.TransactionalStorage = new NestedBatchStorage(database.TransactionalStorage);
            }
        }
    }
}
