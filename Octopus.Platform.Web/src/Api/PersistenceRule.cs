/*
 * Adapts the untyped IPersistenceRule hooks to typed ones. Each public method takes objects, casts
 * model and resource to TModel and TResource, and calls the protected virtual overload of the same
 * name, which does nothing unless a subclass overrides it. This lets a rule override only the save
 * stages it cares about.
 */
namespace Octopus.Platform.Web.Api
{
    public abstract class PersistenceRule<TModel, TResource> : IPersistenceRule
    {
        public abstract string Description { get; }

        protected virtual void BeforeMap(TModel model, TResource resource, ISpecialRuleContext context) { }
        protected virtual void AfterMapBeforeStore(TModel model, TResource resource, ISpecialRuleContext context) { }
        protected virtual void AfterStore(TModel model, TResource resource, ISpecialRuleContext context) { }
        protected virtual void AfterCommit(TModel model, TResource resource, ISpecialRuleContext context) { }

        public void BeforeMap(object model, object resource, ISpecialRuleContext context)
        {
            // The explicit casts throw InvalidCastException if the objects are of other types;
            // null passes them when the type parameter is a reference type.
            BeforeMap((TModel)model, (TResource)resource, context);
        }

        public void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context)
        {
            AfterMapBeforeStore((TModel)model, (TResource)resource, context);
        }

        public void AfterStore(object model, object resource, ISpecialRuleContext context)
        {
            AfterStore((TModel)model, (TResource)resource, context);
        }

        public void AfterCommit(object model, object resource, ISpecialRuleContext context)
        {
            AfterCommit((TModel)model, (TResource)resource, context);
        }
    }
}
