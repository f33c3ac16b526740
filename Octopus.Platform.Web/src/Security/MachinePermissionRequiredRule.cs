/*
 * Enforces that the current user holds a given permission in at least one of a machine's
 * environments, both when machines are listed and when a single machine is loaded, mapped or
 * stored. List queries are narrowed by building an expression that ORs an "EnvironmentIds has any
 * X" test for every environment named by the user's restricted grants. Single machines are checked
 * by asking the current principal about each of the machine's environment ids. Every path reads
 * the principal from the current thread, so a security context must be established before any of
 * these methods run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Model;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public class MachinePermissionRequiredRule : PersistenceRule<Machine, MachineResource>, ILoadRule, IQueryRule
    {
        /// <summary>
        /// Resolved once per type: Enumerable.Any with a predicate, closed over string, so the
        /// filter can be built as an expression tree that the store's query provider translates.
        /// </summary>
        static readonly MethodInfo AnyMethod = typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static).Single(m => m.Name == "Any" && m.GetParameters().Length == 2).MakeGenericMethod(typeof(string));
        static readonly PropertyInfo MachineEnvironmentsProperty = typeof(Machine).GetProperty("EnvironmentIds");
        /// <summary>
        /// The one permission this rule instance demands for every machine it sees.
        /// </summary>
        readonly Permission permission;

        public MachinePermissionRequiredRule(Permission permission)
        {
            this.permission = permission;
        }
        
        public override string Description
        {
            get { return string.Format("Users must have the '{0}' permission in at least one environment for each machine.", permission); }
        }

        public IQueryable<TModel> Customize<TModel>(IQueryable<TModel> query, ISpecialRuleContext context = null)
        {
            // The cast at the end only works for Machine queries, so any other model type is
            // rejected up front.
            if (typeof (TModel) != typeof (Machine))
            {
                throw new InvalidOperationException("This rule acts only on the Machine model type.");
            }

            // Fails before any filtering unless the principal is authorized for the permission
            // against the document id "environments-*".
            OctopusPrincipal.Current.VerifyAuthorizedFor(permission, "environments-*");
            var machineQuery = query as IQueryable<Machine>;
            var restrictions = OctopusPrincipal.Current.GetRestrictions(permission);

            return (IQueryable<TModel>)CustomizeMachines(machineQuery, restrictions);
        }

        IQueryable<Machine> CustomizeMachines(IQueryable<Machine> query, IEnumerable<RestrictedGrant> restrictions)
        {
            // Gathers environment ids from every restricted grant; duplicates are kept, which
            // repeats an OrElse clause but does not change the result.
            var environmentIds = restrictions.SelectMany(r => r.For("environment")).ToList();

            // An empty list leaves the query unfiltered, so every machine is returned.
            if (environmentIds.Count == 0)
            {
                return query;
            }
            
            var parameter = Expression.Parameter(typeof (Machine));
            var conditions = new List<Expression>();

            foreach (var environmentId in environmentIds)
            {
                // machine => machine.EnvironmentIds.Any(e => e == environmentId)
                var environment = Expression.Parameter(typeof(string));
                var hasEnvironment = Expression.Call(
                    AnyMethod, 
                    Expression.Property(parameter, MachineEnvironmentsProperty),
                    Expression.Lambda<Func<string, bool>>(Expression.Equal(environment, Expression.Constant(environmentId)), environment));

                conditions.Add(hasEnvironment);
            }

            // Joins the tests with Expression.OrElse; ids A and B give
            // any(A) || any(B), so a machine in either environment matches.
            var condition = conditions.Aggregate(Expression.OrElse);
            var where = Expression.Lambda<Func<Machine, bool>>(
                condition,
                 parameter);

            return query.Where(where);
        }

        public bool InvalidatesETag { get { return false; } }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            RestrictOnModel((Machine)model);
        }

        protected override void BeforeMap(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        protected override void AfterStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            RestrictOnModel(model);
        }

        /// <summary>
        /// A null model is skipped instead of denied; any other model either passes or makes
        /// NotAllowed throw OctopusSecurityException.
        /// </summary>
        void RestrictOnModel(Machine model)
        {
            if (model == null)
            {
                return;
            }

            VerifyAuthorizedFor(model);
        }

        public void VerifyAuthorizedFor(Machine machine)
        {
            if (!IsAuthorizedFor(machine))
            {
                OctopusPrincipal.Current.NotAllowed(permission, "You don't have the required permission in any of the environments that the machine is assigned to.");
            }
        }

        public bool IsAuthorizedFor(Machine machine)
        {
            // A machine whose EnvironmentIds is null is treated as having none, so it is never
            // authorized.
            var environmentIds = machine.EnvironmentIds ?? new ReferenceCollection();
            return environmentIds.Any(e => OctopusPrincipal.Current.IsAuthorizedFor(permission, e));
        }
    }
}
