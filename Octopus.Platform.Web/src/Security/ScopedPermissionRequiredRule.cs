/*
 * Enforces one permission on a model type, scoped by ProjectId, EnvironmentId and properties
 * marked Restrictable. The constructor reflects over the model type once to find these scope
 * properties, and every hook then uses them. Query customization narrows results to the items the
 * principal's restricted grants cover. The load and store hooks check the ids held on a single
 * record. The query path uses the context principal when one is given, while the record checks
 * always use OctopusPrincipal.Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public class ScopedPermissionRequiredRule : IPersistenceRule, ILoadRule, IQueryRule, IProvidePermissionsRule
    {
        readonly Permission permission;
        /// <summary>
        /// Filled once by the constructor: the common ProjectId and EnvironmentId properties come
        /// first, then the attribute-marked ones in reflection order.
        /// </summary>
        readonly RestrictableProperty[] restrictableProperties;

        public ScopedPermissionRequiredRule(Type modelType, Permission permission)
        {
            this.permission = permission;
            // Throws InvalidOperationException if the model type has no scope properties, or if
            // they do not cover every restriction the permission supports, so a misconfigured rule
            // fails when it is built rather than on a request.
            restrictableProperties = GetRestrictableProperties(modelType);
        }

        RestrictableProperty[] GetRestrictableProperties(Type modelType)
        {
            var result = new List<RestrictableProperty>();

            // Allow the "common" properties to restrict
            foreach (var potential in new[] {"ProjectId", "EnvironmentId"})
            {
                var property = modelType.GetProperty(potential, BindingFlags.Instance | BindingFlags.Public);
                if (property != null)
                {
                    // Example: "ProjectId" becomes "Project" and then "project", and its
                    // description is Humanize.Plural of that scope.
                    var scope = potential.Replace("Id", "").ToLowerInvariant();
                    var description = Humanize.Plural(scope, 2);
                    result.Add(new RestrictableProperty(scope, description, property));
                }
            }

            // Now the explicitly restrictable model properties; we'll append in this order after the common ones
            foreach (var property in modelType.GetProperties())
            {
                // SingleOrDefault throws if a property, including through inheritance, carries
                // more than one RestrictableAttribute.
                var restrictableAttribute = property.GetCustomAttributes(typeof (RestrictableAttribute), true).Cast<RestrictableAttribute>().SingleOrDefault();
                if (restrictableAttribute != null)
                {
                    // The scope is the attribute's Scope minus its last character, so "channels"
                    // gives "channel", and the full Scope serves as the description; an empty
                    // Scope would make Substring throw.
                    var scope = restrictableAttribute.Scope.Substring(0, restrictableAttribute.Scope.Length - 1);
                    result.Add(new RestrictableProperty(scope, restrictableAttribute.Scope, property));
                }
            }

            if (result.Count == 0)
                throw new InvalidOperationException("Expected to be able to scope permisssions based on the model type: " + modelType + "; no scope properties could be determined");

            var supportedRestrictions = PermissionInfo.GetSupportedRestrictions(permission);
            if (supportedRestrictions.Count == 0)
                throw new InvalidOperationException("Scoped permission configured for " + permission + " on model type: " + modelType + "; no restrictions are supported");

            // Every supported restriction must match some property scope, ignoring case;
            // properties beyond those restrictions are allowed.
            if (!supportedRestrictions.All(e => result.Select(r => r.Scope).Contains(e, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Could not derive all scope restricting properties for " + permission + " from: " + modelType);

            return result.ToArray();
        }

        public string Description
        {
            get
            {
                var unableToScopeMatching = Humanize.ReadableJoin(restrictableProperties.Select(p => Humanize.Plural(p.Description, 2)), "and");
                return string.Format("Access is restricted to users in teams with `{0}` permission covering relevant {1}.", permission, unableToScopeMatching);
            }
        }

        public IQueryable<TModel> Customize<TModel>(IQueryable<TModel> query, ISpecialRuleContext context = null)
        {
            var principal = context == null ? OctopusPrincipal.Current : context.Principal;
            // The permission is checked with wildcard project and environment ids before any
            // narrowing.
            principal.VerifyAuthorizedFor(permission, "projects-*", "environments-*");
            var restrictions = principal.GetRestrictions(permission);
            // No restricted grants means access is not narrowed, so the query is returned
            // unchanged.
            if (restrictions.Count == 0)
                return query;

            // This is the model instance
            var constParameter = Expression.Parameter(typeof (TModel));
            Expression check;
            // False means one grant places no restriction on this model, so every item is visible
            // and no filter is added.
            if (!GetRestrictingClause<TModel>(restrictions, constParameter, out check))
                return query;

            var predicate = Expression.Lambda<Func<TModel, bool>>(check, constParameter);

            return query.Where(predicate);
        }

        /// <summary>
        /// Builds an OR over grants of an AND over that grant's restricting properties; despite
        /// their names, orClauses are joined with AndAlso and andedClauses with OrElse. Example:
        /// grant A restricts project and environment, and grant B restricts only project, giving
        /// (project matches A AndAlso environment matches A) OrElse (project matches B).
        /// </summary>
        public bool GetRestrictingClause<TModel>(IEnumerable<RestrictedGrant> restrictions, ParameterExpression model, out Expression body)
        {
            var restricted = true;
            var andedClauses = new List<Expression>();
            foreach (var restriction in restrictions)
            {
                var orClauses = new List<Expression>();

                foreach (var p in restrictableProperties)
                {
                    Expression singlePropertyMatch;
                    if (p.IsRestricted<TModel>(restriction, model, out singlePropertyMatch))
                        orClauses.Add(singlePropertyMatch);
                }

                // A grant that restricts none of the properties covers every item, so the others
                // no longer matter and the loop stops.
                if (!orClauses.Any())
                {
                    // This restriction doesn't restrict us
                    restricted = false;
                    break;
                }

                // AND together the scoping of each restricted property
                var combinedOrs = orClauses.Aggregate(Expression.AndAlso);
                andedClauses.Add(combinedOrs);
            }

            // Aggregate throws on an empty sequence, so at least one restriction must be passed;
            // Customize only calls this when the restriction count is nonzero.
            body = restricted ? andedClauses.Aggregate(Expression.OrElse) : null;
            return restricted;
        }

        public bool InvalidatesETag
        {
            get { return false; }
        }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        /// <summary>
        /// No check runs between mapping and storing; the model is checked before mapping and again
        /// after storing.
        /// </summary>
        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
        }

        void RestrictOnModel(object model)
        {
            if (model == null) return;

            var ids = ReadRestrictableProperties(model);
            // Uses OctopusPrincipal.Current rather than the context principal that Customize may
            // use.
            OctopusPrincipal.Current.VerifyAuthorizedFor(permission, ids);
        }

        string[] ReadRestrictableProperties(object model)
        {
            // Blank values are dropped, so unset scope properties are not part of the check.
            return restrictableProperties.Select(p => p.GetValue(model))
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToArray();
        }

        /// <summary>
        /// Example: values "projects-1" and "environments-2" give projectId "projects-1" and
        /// environmentId "environments-2". Values with other prefixes are not passed on, and two
        /// values with the same prefix make SingleOrDefault throw.
        /// </summary>
        public RulePermissions GetRulePermissions(object model)
        {
            var propertiesToCheck = ReadRestrictableProperties(model);
            return new RulePermissions(
                projectId: propertiesToCheck.SingleOrDefault(id => id.StartsWith("projects", StringComparison.OrdinalIgnoreCase)),
                environmentId: propertiesToCheck.SingleOrDefault(id => id.StartsWith("environments", StringComparison.OrdinalIgnoreCase)),
                permissions: new[] { permission });
        }
    }
}
