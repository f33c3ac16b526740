using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Persistence;
using Raven.Client;
using Raven.Client.Document;
using Raven.Client.Embedded;
using Raven.Client.Listeners;
using Raven.Client.UniqueConstraints;
using Octopus.Shared.Configuration;

namespace Octopus.Server
{
    /// <summary>
    /// Opens the instance's embedded document store and runs the store initializers.
    /// </summary>
    public static class DocumentStoreFactory
    {
        public static IDocumentStore Open(HomeConfiguration home, OctopusServerStorageConfiguration storage)
        {
            if (storage.StorageMode != StorageMode.Embedded)
                throw new NotSupportedException("Only the embedded document store is supported; the storage mode is " + storage.StorageMode + ".");

            var store = new EmbeddableDocumentStore { DataDirectory = Path.Combine(home.HomeDirectory, "RavenDB") };
            store.Configuration.DefaultStorageTypeName = "munin";
            store.Configuration.Port = storage.EmbeddedDatabaseListenPort;
            // The store opens its indexes in parallel tasks, each composing its index through MEF, whose
            // composition engine under Mono is not safe for that: an existing store's start died ("Stack empty").
            store.Configuration.MaxNumberOfParallelIndexTasks = 1;
            // Mono deletes index files that a searcher holds open, and the store reopens them by name: a searcher
            // made while a merge ran failed "Could not find file". Made again after each write, the index writer
            // ends its merges, and their files are gone, before the searcher is made again.
            store.Configuration.MaxIndexWritesBeforeRecreate = 1;
            return Initialize(store);
        }

        /// <summary>
        /// The conventions, unique constraints, last-modified records and initializers every store of the server has.
        /// </summary>
        public static EmbeddableDocumentStore Initialize(EmbeddableDocumentStore store)
        {
            store.Conventions.IdentityPartsSeparator = "-";
            // Environments are known by the group "environments" ("environments-1"), as the rules name them.
            store.Conventions.FindTypeTagName = type => type == typeof(DeploymentEnvironment) ? "Environments" : DocumentConvention.DefaultTypeTagName(type);
            store.RegisterListener(new UniqueConstraintsStoreListener());
            var lastModified = new LastModifiedListener();
            store.RegisterListener((IDocumentStoreListener)lastModified);
            store.RegisterListener((IDocumentConversionListener)lastModified);
            store.Configuration.Catalog.Catalogs.Add(new AssemblyCatalog(typeof(UniqueConstraintsPutTrigger).Assembly));
            store.Configuration.Catalog.Catalogs.Add(new TypeCatalog(typeof(NestedBatchStorage.Installer)));
            store.Initialize();

            var initializers = typeof(IInitializeDocumentStore).Assembly.GetTypes()
                .Where(t => typeof(IInitializeDocumentStore).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            foreach (var initializer in initializers)
                ((IInitializeDocumentStore)Activator.CreateInstance(initializer)).Initialize(store);
            return store;
        }
    }
}
