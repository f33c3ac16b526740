/*
 * Describes a string property of a model that permission scopes can restrict. It compiles a getter
 * that reads the value from any object of the model type. It also builds expression predicates
 * that limit queries to the ids that a restricted grant allows for its scope.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Platform.Security.Permissions;

namespace Octopus.Platform.Web.Security
{
    class RestrictableProperty
    {
        private readonly Type modelType;
        private readonly string description;
        private readonly string scope;
        private readonly PropertyInfo pi;
        private readonly Func<object, string> getValue;

        public RestrictableProperty(string scope, string description, PropertyInfo pi)
        {
            this.description = description;
            this.scope = scope;
            this.pi = pi;
            modelType = pi.DeclaringType;

            // The getter is compiled once per instance. The property must be typed string, and
            // passing an object that is not of the declaring type throws InvalidCastException.
            var paramExp = Expression.Parameter(typeof (object));
            getValue =
                Expression.Lambda<Func<object,string>>(Expression.Property(Expression.Convert(paramExp, modelType),pi), paramExp).Compile();
        }

        static readonly MethodInfo ravenInMethod =
            typeof (Raven.Client.Linq.RavenQueryableExtensions).GetMethods(BindingFlags.Static | BindingFlags.Public).
                Single(m => m.Name == "In" && m.GetParameters()[1].ParameterType.IsArray).MakeGenericMethod(typeof (string));

        public string Description { get { return description; } }

        public string GetValue(object model)
        {
            return getValue(model);
        }

        public string Scope { get { return scope; } }

        /// <summary>
        /// The predicate is built over the caller's query parameter. With no ids for the scope, it
        /// returns false and a null restriction, meaning no filter. With ids "a" and "b", it yields
        /// model.Property == "a" || model.Property == "b".
        /// </summary>
        public bool IsRestricted<TModel>(RestrictedGrant restrictions, ParameterExpression model, out Expression restriction)
        {
            // TModel must be the declaring type or derive from it.
            if (!modelType.IsAssignableFrom(typeof(TModel)))
            {
                throw new InvalidOperationException("Restriction only supports model: " + modelType + ", called with: " + typeof(TModel));
            }
            var ids = restrictions.For(scope);
            if (ids.Count == 0)
            {
                restriction = null;
                return false;
            }
            var clauses = ids.Select(v => Expression.Equal(Expression.Property(model, pi), Expression.Constant(v)));
            restriction = clauses.Aggregate(Expression.OrElse);
            return true;
        }
    }
}
