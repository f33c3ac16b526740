/*
 * After a resource is mapped but before it is stored, checks that every document id a client could
 * write exists. If any is missing, it vetoes the save with a bad-request response naming each one.
 * Candidates are found by reflection over properties marked Writeable or WriteableOnCreate: string
 * properties ending in "Id" and string collections ending in "Ids". All distinct ids are loaded in
 * one batch through the injected Session, and the other hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Model;
using Raven.Client;
using Raven.Json.Linq;

namespace Octopus.Platform.Web.Api
{
    public class ReferencedDocumentsMustExistRule : IPersistenceRule
    {
        public string Description
        {
            get { return ""; }
        }

        public IDocumentSession Session { get; set; }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            // A null resource has nothing to check, so the rule lets the save continue.
            if (resource == null) return;

            // Get all the writeable properties of the resource
            var properties = resource.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead)
                .Where(p => p.GetCustomAttributes(false).Any(a => a is WriteableAttribute || a is WriteableOnCreateAttribute))
                .ToList();

            // Get all the property values that reference another object
            var values = properties
                .Where(p => p.PropertyType == typeof (string) && p.Name.EndsWith("Id"))
                .Select(p => new { p.Name, Value = (string) p.GetValue(resource, null) })
                .Union(
                    properties.Where(p => typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType) && p.Name.EndsWith("Ids"))
                        .SelectMany(p => ((IEnumerable<string>)p.GetValue(resource, null)??new string[0]).Select(v => new { p.Name, Value = v })))
                .Where(v => !string.IsNullOrWhiteSpace(v.Value))
                .ToArray();

            // Ids that differ only in case are requested once. The values array still holds one
            // entry per property and value, so a bad id set on two properties is reported twice.
            var allIds = values.Select(v => v.Value).Distinct(StringComparer.InvariantCultureIgnoreCase);

            // Load the referenced documents, and get their IDs
            var found = new ReferenceCollection(Session.Load<object>(allIds)
                .Where(d => d != null)
                .Select(d => Session.Advanced.GetDocumentId(d)));

            var missing = values.Where(v => !found.Contains(v.Value));

            if (!missing.Any()) return;

            // Example: an EnvironmentIds entry "Environments-9" that loads nothing yields
            // "\"Environments-9\" provided for EnvironmentIds".
            var formatted = missing.Select(v => string.Format("\"{0}\" provided for {1}", v.Value, v.Name));
            var message = "One or more referenced resources do not exist: " + string.Join(@"; ", formatted);

            context.VetoResponse = ErrorResponse.BadRequest(message);
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }
    }
}
