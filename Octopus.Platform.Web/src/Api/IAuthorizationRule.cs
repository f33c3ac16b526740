/*
 * Defines the rule contracts for the API request pipeline. Each rule derives from IRule and so
 * gives a Description, and each specialized rule hooks one stage: authorization, loading,
 * querying, persistence, responses or audit formatting. Every hook receives an ISpecialRuleContext
 * holding the request, its parameters, the principal and a settable veto response. The smaller
 * interfaces cover pagination, descriptions, resource relevance, mutable rule lists and Raven
 * query customization.
 */
using System;
using System.Collections.Generic;
using Nancy;
using Octopus.Platform.Documents.Model.Events;

namespace Octopus.Platform.Web.Api
{
    public interface IAfterRule : IRule
    {
        void After(Response result, ISpecialRuleContext context);
    }

    public interface IAuthorizationRule : IRule
    {
        void AuthorizeAction(ISpecialRuleContext context);
    }

    public interface ICustomAuditRule : IRule
    {
        EventBuilder FormatAuditEvent(object model, EventCategory category);
    }

    public interface ICustomQuery<TModel>
    {
        Func<Raven.Client.Linq.IRavenQueryable<TModel>, System.Linq.IQueryable<TModel>> QueryCustomizer { get; set; }
    }

    public interface IHaveDescription
    {
        string Description { get; set; }
    }

    public interface IHaveRules
    {
        List<IRule> Rules { get; }
    }

    public interface ILoadRule : IRule
    {
        /// <summary>
        /// ScopedPermissionRequiredRule returns false here, since its load check never changes the
        /// resource.
        /// </summary>
        bool InvalidatesETag { get; }

        void Loaded(object model, object resource, ISpecialRuleContext context);
    }

    public interface IPaginated
    {
        int ItemsPerPage { get; set; }
        string LinkTemplate { get; set; }
    }

    public interface IPersistenceRule : IRule
    {
        void BeforeMap(object model, object resource, ISpecialRuleContext context);
        void AfterMapBeforeStore(object model, object resource, ISpecialRuleContext context);
        void AfterStore(object model, object resource, ISpecialRuleContext context);
        void AfterCommit(object model, object resource, ISpecialRuleContext context);
    }

    public interface IRelevant
    {
        List<Type> ResourceTypes { get; set; }
    }

    public interface IQueryRule : IRule
    {
        /// <summary>
        /// The query goes in and comes out as a queryable, so rules can be applied one after
        /// another. ScopedPermissionRequiredRule gives the context a default of null and then falls
        /// back to OctopusPrincipal.Current.
        /// </summary>
        System.Linq.IQueryable<TModel> Customize<TModel>(System.Linq.IQueryable<TModel> query, ISpecialRuleContext context);
    }

    public interface IRule
    {
        string Description { get; }
    }

    public interface ISpecialRuleContext
    {
        Request Request { get; }
        dynamic Parameters { get; }
        Security.IOctopusPrincipal Principal { get; }
        /// <summary>
        /// Settable, so a rule can supply a response of its own for the request.
        /// </summary>
        Response VetoResponse { get; set; }
    }
}
