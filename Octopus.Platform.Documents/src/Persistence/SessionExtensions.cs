/*
 * Extensions on RavenDB sessions and queries. They load documents that must exist and treat a
 * document flagged Deleted in its metadata as gone. They read a document's JSON as it was loaded
 * and as it is now, and they collect every result of a query by paging or streaming.
 * MarkForDeletion and IsMarkedForDeletion share the Deleted metadata key that the LoadRequired
 * overloads check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Raven.Abstractions.Data;
using Raven.Abstractions.Util;
using Raven.Client;
using Raven.Client.Document;
using Raven.Client.Linq;
using Raven.Json.Linq;

namespace Octopus.Platform.Documents.Persistence
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Reads the session's private entitiesAndMetadata field by reflection to get the JSON the
        /// instance had when it was loaded. Returns null for an instance the session does not
        /// track. The session passed in must be an InMemoryDocumentSessionOperations for the field
        /// to be read.
        /// </summary>
        public static RavenJObject GetOriginalJson(this ISyncAdvancedSessionOperation session, object instance)
        {
            var entities = typeof(InMemoryDocumentSessionOperations).GetField("entitiesAndMetadata",
                System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.IgnoreCase
                | System.Reflection.BindingFlags.FlattenHierarchy);

            var list = (Dictionary<object, InMemoryDocumentSessionOperations.DocumentMetadata>) entities.GetValue(session);

            InMemoryDocumentSessionOperations.DocumentMetadata metadata;
            list.TryGetValue(instance, out metadata);

            return metadata == null ? null : metadata.OriginalValue;
        }

        /// <summary>
        /// Serializes the instance with the store's own conventions, so the result can be compared
        /// with GetOriginalJson.
        /// </summary>
        public static RavenJObject GetCurrentJson(this ISyncAdvancedSessionOperation session, object instance) => RavenJObject.FromObject(instance, session.DocumentStore.Conventions.CreateSerializer());

        // probably should go into the Raven library
        public static TThis ThrowIfNotFound<TThis>(this TThis instancePossiblyNull, string id) where TThis : class
        {
            if (instancePossiblyNull == null)
                throw new ResourceNotFoundException(id);

            return instancePossiblyNull;
        }

        /// <summary>
        /// A document that exists but carries the Deleted metadata flag is reported as not found,
        /// the same as a missing one.
        /// </summary>
        public static TModel LoadRequired<TModel>(this IDocumentSession session, string id)
            where TModel : class
        {
            var model = session.Load<TModel>(id);
            if (model == null) throw new ResourceNotFoundException(id);
            if (session.IsMarkedForDeletion(model)) throw new ResourceNotFoundException(id);

            return model;
        }

        /// <summary>
        /// Makes the same checks, but loads through the given include loader instead of the
        /// session.
        /// </summary>
        public static TModel LoadRequired<TModel>(this IDocumentSession session, string id, MultiLoaderWithInclude<TModel> loader)
            where TModel : class
        {
            var model = loader.Load<TModel>(id);
            if (model == null) throw new ResourceNotFoundException(id);
            if (session.IsMarkedForDeletion(model)) throw new ResourceNotFoundException(id);

            return model;
        }

        /// <summary>
        /// Results are paired with ids by position, so the exception names the first missing or
        /// deleted id. When all of them exist, the array from Load is returned as it is.
        /// </summary>
        public static TModel[] LoadRequired<TModel>(this IDocumentSession session, IEnumerable<string> ids)
            where TModel : class
        {
            var models = session.Load<TModel>(ids);
            foreach (var item in ids.Zip(models, Tuple.Create))
            {
                var model = item.Item2;
                var id = item.Item1;

                EnsureExists(session, model, id);
            }

            return models;
        }

        static void EnsureExists<TModel>(IDocumentSession session, TModel model, string id) where TModel : class
        {
            if (model == null) throw new ResourceNotFoundException(id);
            if (session.IsMarkedForDeletion(model)) throw new ResourceNotFoundException(id);
        }

        /// <summary>
        /// Waits up to 20 minutes for the index to include the last write before running the query.
        /// </summary>
        public static IRavenQueryable<TDocument> WaitForAges<TDocument>(this IRavenQueryable<TDocument> queryable)
        {
            return queryable.Customize(q => q.WaitForNonStaleResultsAsOfLastWrite(TimeSpan.FromMinutes(20)));
        }

        /// <summary>
        /// Only a Deleted metadata value of true counts; a missing or false value, or no metadata
        /// at all, gives false.
        /// </summary>
        public static bool IsMarkedForDeletion(this IDocumentSession session, object model)
        {
            var metadata = session.Advanced.GetMetadataFor(model);
            if (metadata != null)
            {
                var isDeleted = metadata.Value<bool?>("Deleted");
                if (isDeleted.HasValue && isDeleted.Value)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only sets the metadata flag and keeps the document itself; the LoadRequired overloads
        /// then treat it as missing.
        /// </summary>
        public static void MarkForDeletion(this IDocumentSession session, object model)
        {
            var metadata = session.Advanced.GetMetadataFor(model);
            metadata["Deleted"] = new RavenJValue(true);
        }

        /// <summary>
        /// Streams every result through an identity reader, so null documents are dropped.
        /// </summary>
        public static IEnumerable<TDocument> StreamAll<TDocument>(this IRavenQueryable<TDocument> query, IDocumentSession session)
            where TDocument : class
        {
            return session.Advanced.StreamAll(query, t => t);
        }

        public static System.Threading.Tasks.Task<List<TDocument>> StreamAllAsync<TDocument>(this IRavenQueryable<TDocument> query, IAsyncDocumentSession session)
            where TDocument : class
        {
            return session.Advanced.StreamAllAsync(query, t => t);
        }

        public static List<TDocument> FetchAllUnsynchronized<TDocument>(this IRavenQueryable<TDocument> query)
        {
            // Fetches pages of 1024 until the count reaches the TotalResults of the latest page.
            // Example: 2500 results take three queries, returning 1024, 1024 and 452. Each page is
            // a separate query, so writes in between can shift what later pages see.
            const int pageSize = 1024;

            RavenQueryStatistics stats;

            var results = query
                .Statistics(out stats)
                .Take(pageSize)
                .ToList();

            while (stats.TotalResults > results.Count)
                results.AddRange(query
                    .Skip(results.Count)
                    .Statistics(out stats)
                    .Take(pageSize)
                    .ToList());

            return results;
        }
        
        // code of StreamAll against RavenQueryable. We need to call Stream and a reader function
        // but the extension methods on the session only work against an IRavenQueryable.
        public static async System.Threading.Tasks.Task<List<TResult>> StreamAllAsync<TDocument, TResult>(this IAsyncAdvancedSessionOperations advancedSession, IRavenQueryable<TDocument> query, Func<TDocument, TResult> reader)
            where TDocument : class
            where TResult : class
        {
            // Skips entries whose document is null and results the reader maps to null, so the
            // list can be shorter than the stream.
            var results = new List<TResult>();
            using (var enumerator = await advancedSession.StreamAsync(query))
            {
                while (await enumerator.MoveNextAsync())
                {
                    var document = enumerator.Current.Document;
                    if (document != null)
                    {
                        var result = reader.Invoke(document);
                        if (result != null)
                            results.Add(result);
                    }
                }
            }

            return results;
        }

        // code of StreamAll against RavenQueryable. We need to call Stream and a reader function
        // but the extension methods on the session only work against an IRavenQueryable.
        public static List<TResult> StreamAll<TDocument, TResult>(this ISyncAdvancedSessionOperation advancedSession, IRavenQueryable<TDocument> query, Func<TDocument, TResult> reader)
            where TDocument : class
            where TResult : class
        {
            // The synchronous twin of the async overload above, skipping null documents and null
            // reader results in the same way.
            var results = new List<TResult>();
            using (var enumerator = advancedSession.Stream(query))
            {
                while (enumerator.MoveNext())
                {
                    var document = enumerator.Current.Document;
                    if (document != null)
                    {
                        var result = reader.Invoke(document);
                        if (result != null)
                            results.Add(result);
                    }
                }
            }


            return results;
        }

        /// <summary>
        /// Keeps one entry per id, in order, putting defaultForDeleted where a document is missing,
        /// so positions line up with ids.
        /// </summary>
        public static List<TModel> LoadOrDefault<TModel>(this IDocumentSession session, TModel defaultForDeleted, IEnumerable<string> ids)
            where TModel : class
        {
            return session.Load<TModel>(ids)
                .Select(m => m ?? defaultForDeleted)
                .ToList();
        }

        /// <summary>
        /// Drops missing documents, so the list can be shorter than ids and positions no longer
        /// match them.
        /// </summary>
        public static List<TModel> LoadCurrent<TModel>(this IDocumentSession session, IEnumerable<string> ids)
            where TModel : class
        {
            return session.Load<TModel>(ids).Where(m => m != null).ToList();
        }
    }
}
