// Stand-in for the RavenDB unique constraints bundle (not served at this version). The client
// listener records each constrained property of a stored document in its metadata; the server
// triggers keep one "UniqueConstraints/..." document per constrained value, naming the document
// that holds it, and veto a second document with an equal value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Raven.Abstractions.Data;
using Raven.Client.Listeners;
using Raven.Database.Plugins;
using Raven.Json.Linq;

namespace Raven.Client.UniqueConstraints
{
    public static class UniqueConstraintsStore
    {
        internal const string MetadataKey = "Ensure-Unique-Constraints";

        internal static string ConstraintId(string entityName, string property, string value, bool caseInsensitive)
        {
            return "UniqueConstraints/" + entityName.ToLowerInvariant() + "/" + property.ToLowerInvariant() + "/" +
                Uri.EscapeDataString(caseInsensitive ? value.ToLowerInvariant() : value);
        }

        internal static IEnumerable<PropertyInfo> ConstrainedProperties(Type type)
        {
            var interfaceProperties = type.GetInterfaces().SelectMany(i => i.GetProperties())
                .Where(p => p.IsDefined(typeof(UniqueConstraintAttribute), true)).Select(p => p.Name);
            return type.GetProperties().Where(p => p.IsDefined(typeof(UniqueConstraintAttribute), true) || interfaceProperties.Contains(p.Name));
        }

        static UniqueConstraintAttribute Attribute(Type type, string property)
        {
            return type.GetProperty(property).GetCustomAttribute<UniqueConstraintAttribute>(true)
                ?? type.GetInterfaces().Select(i => i.GetProperty(property)).Where(p => p != null)
                    .Select(p => p.GetCustomAttribute<UniqueConstraintAttribute>(true)).FirstOrDefault(a => a != null)
                ?? new UniqueConstraintAttribute();
        }

        public static T LoadByUniqueConstraint<T>(this IDocumentSession session, Expression<Func<T, object>> keySelector, object value)
        {
            var body = keySelector.Body is UnaryExpression ? ((UnaryExpression)keySelector.Body).Operand : keySelector.Body;
            var property = ((MemberExpression)body).Member.Name;
            var entityName = session.Advanced.DocumentStore.Conventions.GetTypeTagName(typeof(T));
            var constraint = session.Advanced.DocumentStore.DatabaseCommands.Get(
                ConstraintId(entityName, property, Convert.ToString(value), Attribute(typeof(T), property).CaseInsensitive));
            return constraint == null ? default(T) : session.Load<T>(constraint.DataAsJson.Value<string>("RelatedId"));
        }

        internal static RavenJArray Describe(Type type)
        {
            return new RavenJArray(ConstrainedProperties(type).Select(p =>
            {
                var message = p.GetCustomAttribute<UniqueConstraintMessageAttribute>(true);
                return new RavenJObject
                {
                    { "Name", p.Name },
                    { "CaseInsensitive", Attribute(type, p.Name).CaseInsensitive },
                    { "Message", message == null ? null : message.Message }
                };
            }));
        }
    }

    /// <summary>
    /// Registered on the client store: records the constrained properties of each stored document.
    /// </summary>
    public class UniqueConstraintsStoreListener : IDocumentStoreListener
    {
        public bool BeforeStore(string key, object entityInstance, RavenJObject metadata, RavenJObject original)
        {
            var constraints = UniqueConstraintsStore.Describe(entityInstance.GetType());
            if (constraints.Length != 0) metadata[UniqueConstraintsStore.MetadataKey] = constraints;
            return false;
        }

        public void AfterStore(string key, object entityInstance, RavenJObject metadata)
        {
        }
    }

    /// <summary>
    /// Loaded by the database: vetoes a document whose constrained value another document holds,
    /// and keeps the constraint documents in step with the document's values.
    /// </summary>
    public class UniqueConstraintsPutTrigger : AbstractPutTrigger
    {
        public override VetoResult AllowPut(string key, RavenJObject document, RavenJObject metadata, TransactionInformation transactionInformation)
        {
            foreach (var constraint in Constraints(document, metadata))
            {
                var existing = Database.Get(constraint.Id, transactionInformation);
                if (existing != null && !string.Equals(existing.DataAsJson.Value<string>("RelatedId"), key, StringComparison.OrdinalIgnoreCase))
                    return VetoResult.Deny(string.Format(constraint.Message ?? "A document with the same {1} already exists: {0}", constraint.Value, constraint.Property));
            }
            return VetoResult.Allowed;
        }

        public override void OnPut(string key, RavenJObject document, RavenJObject metadata, TransactionInformation transactionInformation)
        {
            var previous = Database.Get(key, transactionInformation);
            var kept = Constraints(document, metadata).Select(c => c.Id).ToList();
            if (previous != null)
            {
                foreach (var old in Constraints(previous.DataAsJson, previous.Metadata).Where(c => !kept.Contains(c.Id)))
                    Database.Delete(old.Id, null, transactionInformation);
            }
            foreach (var id in kept)
                Database.Put(id, null, new RavenJObject { { "RelatedId", key } }, new RavenJObject(), transactionInformation);
        }

        internal static IEnumerable<Constraint> Constraints(RavenJObject document, RavenJObject metadata)
        {
            var constraints = metadata.Value<RavenJArray>(UniqueConstraintsStore.MetadataKey);
            var entityName = metadata.Value<string>(Constants.RavenEntityName);
            if (constraints == null || entityName == null) yield break;
            foreach (RavenJObject constraint in constraints)
            {
                var property = constraint.Value<string>("Name");
                var value = document.Value<string>(property);
                if (string.IsNullOrEmpty(value)) continue;
                yield return new Constraint
                {
                    Id = UniqueConstraintsStore.ConstraintId(entityName, property, value, constraint.Value<bool>("CaseInsensitive")),
                    Property = property,
                    Value = value,
                    Message = constraint.Value<string>("Message")
                };
            }
        }

        internal class Constraint
        {
            public string Id;
            public string Property;
            public string Value;
            public string Message;
        }
    }

    /// <summary>
    /// Loaded by the database: removes a deleted document's constraint documents.
    /// </summary>
    public class UniqueConstraintsDeleteTrigger : AbstractDeleteTrigger
    {
        public override void OnDelete(string key, TransactionInformation transactionInformation)
        {
            var document = Database.Get(key, transactionInformation);
            if (document == null) return;
            foreach (var constraint in UniqueConstraintsPutTrigger.Constraints(document.DataAsJson, document.Metadata))
                Database.Delete(constraint.Id, null, transactionInformation);
        }
    }
}
