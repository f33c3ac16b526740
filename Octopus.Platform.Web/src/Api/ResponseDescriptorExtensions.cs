using System;
using System.Linq;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Util;
using Octopus.Platform.Web.Security;
using Octopus.Platform.Documents.Model;
using Raven.Client.Linq;

namespace Octopus.Platform.Web.Api
{
	public static class ResponseDescriptorExtensions
	{
		public static TDescriptor WithDescription<TDescriptor>(this TDescriptor descriptor, string description)
			where TDescriptor : IHaveDescription
		{
			descriptor.Description = description;
			return descriptor;
		}

		public static TDescriptor WithItemsPerPage<TDescriptor>(this TDescriptor descriptor, int pageSize)
			where TDescriptor : IPaginated
		{
			descriptor.ItemsPerPage = pageSize;
			return descriptor;
		}

		public static TDescriptor WithLinkTemplate<TDescriptor>(this TDescriptor descriptor, string linkTemplate)
			where TDescriptor : IPaginated
		{
			descriptor.LinkTemplate = linkTemplate;
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, ICustomAuditRule rule)
			where TDescriptor : IHaveRules<ICustomAuditRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IAuthorizationRule rule)
			where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IAfterRule rule)
			where TDescriptor : IHaveRules<IAfterRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static TDescriptor AllowAnonymousAccess<TDescriptor>(this TDescriptor descriptor)
			where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			descriptor.Rules.RemoveWhere(r => r is AuthenticatedRule);
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);
			descriptor.Rules.RemoveWhere(r => r is ReadOnlyGuestAccessRule);

			return descriptor;
		}

		public static TDescriptor AllowEveryone<TDescriptor>(this TDescriptor descriptor)
			where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);

			return descriptor;
		}

		public static TDescriptor SkipReferencesCheck<TDescriptor>(this TDescriptor descriptor)
			where TDescriptor : IHaveRules<IPersistenceRule>
		{
			descriptor.Rules.RemoveWhere(r => r is ReferencedDocumentsMustExistRule);
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IPersistenceRule rule)
			where TDescriptor : IHaveRules<IPersistenceRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, ILoadRule rule)
			where TDescriptor : IHaveRules<ILoadRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static TDescriptor IncludesDynamicContent<TDescriptor>(this TDescriptor descriptor)
			where TDescriptor : IHaveRules<ILoadRule>
		{
			descriptor.Rules.Add(new IncludesDynamicContentRule());
			return descriptor;
		}

		public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IQueryRule rule)
			where TDescriptor : IHaveRules<IQueryRule>
		{
			descriptor.Rules.Add(rule);
			return descriptor;
		}

		public static IndexResponseDescriptor<TIndex, TModel, TResource> WithCustomQuery<TIndex, TModel, TResource>(this IndexResponseDescriptor<TIndex, TModel, TResource> descriptor, Func<IRavenQueryable<TModel>, IQueryable<TModel>> customizer) 
			where TIndex : Raven.Client.Indexes.AbstractIndexCreationTask, new() 
			where TResource : new()
		{
			descriptor.QueryCustomizer = customizer;
			return descriptor;
		}

		public static ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> WithCustomQuery<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>(this ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> descriptor,
			Func<IRavenQueryable<TIndexResult>, IQueryable<TIndexResult>> customizer) 
				where TIndex : Raven.Client.Indexes.AbstractIndexCreationTask, new() 
				where TParentModel : class
				where TResource : new()
		{
			descriptor.QueryCustomizer = customizer;
			return descriptor;
		}

		public static ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> WithFilter<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>(this ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> descriptor,
			Func<TParentModel, System.Linq.Expressions.Expression<Func<TIndexResult, bool>>> customizer) 
				where TIndex : Raven.Client.Indexes.AbstractIndexCreationTask, new() 
				where TParentModel : class
				where TResource : new()
		{
			descriptor.Filter = customizer;
			return descriptor;
		}

		public static ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> WithInclude<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource>(this ChildIndexResponseDescriptor<TIndex, TIndexResult, TParentModel, TChildModel, TParentResource, TResource> descriptor,
			System.Linq.Expressions.Expression<Func<TIndexResult, object>> customizer) 
				where TIndex : Raven.Client.Indexes.AbstractIndexCreationTask, new() 
				where TParentModel : class
				where TResource : new()
		{
			descriptor.Include = customizer;
			return descriptor;
		}

		public static ListAllResponseDescriptor<TIndex, TModel, TResource> WithCustomQuery<TIndex, TModel, TResource>(this ListAllResponseDescriptor<TIndex, TModel, TResource> descriptor, Func<IRavenQueryable<TModel>,
			IQueryable<TModel>> customizer) 
				where TIndex : Raven.Client.Indexes.AbstractIndexCreationTask, new()
				where TModel : IDocument 
				where TResource : new()
		{
			descriptor.QueryCustomizer = customizer;
			return descriptor;
		}

		/// <summary>
		/// Authorizes access on any project/environment combination for which the user holds the given
		/// permission
		/// </summary>
		public static TDescriptor RequirePermission<TDescriptor>(this TDescriptor descriptor, Permission permission, params Permission[] permissions)
		    where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			//strip any AdministratorsOnlyRules, since we always grant admins all permissions
			//and this would conflict with what we're trying to do here. This way you can want
			//administrators or people with specific permission based on what you're trying to do
			//and it always produces a valid result.
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);
			var permissionsToCheckFor = permission.AsOnlyList().Union(permissions).ToArray();
			if (permissionsToCheckFor.Contains(Permission.AdministerSystem))
				return descriptor.WithRule(new AdministratorsOnlyRule());
			return descriptor.WithRule(new PermissionRequiredRule(permissionsToCheckFor));
		}

		/// <summary>
		/// Inspects the entity being loaded for scope information, and then authorizes access if the
		/// user holds the given permission within the scope that the entity exists
		/// </summary>
		public static TDescriptor DeferScopedPermission<TDescriptor>(this TDescriptor descriptor, Permission permission, params Permission[] permissions)
			where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			//strip any AdministratorsOnlyRules, since we always grant admins all permissions
			//and this would conflict with what we're trying to do here. This way you can want
			//administrators or people with specific permission based on what you're trying to do
			//and it always produces a valid result.
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);
			var permissionsToCheckFor = permission.AsOnlyList().Union(permissions).ToArray();
			return descriptor.WithRule(new ScopedPermissionDeferredRule(permissionsToCheckFor));
		}

		public static TDescriptor RequireWildcardPermission<TDescriptor>(this TDescriptor descriptor, Permission permission, params Permission[] permissions)
			where TDescriptor : IHaveRules<IAuthorizationRule>
		{
			//strip any AdministratorsOnlyRules, since we always grant admins all permissions
			//and this would conflict with what we're trying to do here. This way you can want
			//administrators or people with specific permission based on what you're trying to do
			//and it always produces a valid result.
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);
			var permissionsToCheckFor = permission.AsOnlyList().Union(permissions).ToArray();
			return descriptor.WithRule(new ScopedPermissionDeferredRule(permissionsToCheckFor));
		}

		/// <summary>
		/// Forces a specific project/environment scope when processing the given ResponseDescriptor
		/// </summary>
		public static TDescriptor RequireScopedPermission<TDescriptor>(this TDescriptor descriptor, Permission permission)
			where TDescriptor : ModelResponseDescriptor, IHaveRules
		{
			var rule = new ScopedPermissionRequiredRule(descriptor.ModelType, permission);
			descriptor.WithUniversalRule(rule);
			return descriptor;
		}

		public static TDescriptor RequireMachinePermission<TDescriptor>(this TDescriptor descriptor, Permission permission)
			where TDescriptor : ModelResponseDescriptor, IHaveRules
		{
			var rule = new MachinePermissionRequiredRule(permission);
			descriptor.WithUniversalRule(rule);
			return descriptor;
		}

		/// <summary>
		/// Forces a specific project/environment scope, or membership of a team responsible for the interruption,
		/// when processing the given ResponseDescriptor
		/// </summary>
		public static TDescriptor RequireInterruptionPermission<TDescriptor>(this TDescriptor descriptor, Permission permission)
			where TDescriptor : ModelResponseDescriptor, IHaveRules
		{
			var rule = new InterruptionPermissionRequiredRule(permission);
			descriptor.WithUniversalRule(rule);
			return descriptor;
		}

		private static void WithUniversalRule(this ResponseDescriptor descriptor, IRule rule)
		{
			//strip any AdministratorsOnlyRules, since we always grant admins all permissions
			//and this would conflict with what we're trying to do here. This way you can want
			//administrators or people with specific permission based on what you're trying to do
			//and it always produces a valid result.
			descriptor.Rules.RemoveWhere(r => r is AdministratorsOnlyRule);

			var savable = descriptor as IHaveRules<IPersistenceRule>;
			if (savable != null)
			{
				savable.WithRule((IPersistenceRule) rule);
				return;
			}
			var loadable = descriptor as IHaveRules<ILoadRule>;
			if (loadable != null)
			{
				loadable.WithRule((ILoadRule) rule);
				return;
			}
			var queryable = descriptor as IHaveRules<IQueryRule>;
			if (queryable != null)
			{
				queryable.WithRule((IQueryRule) rule);
				return;
			}
			throw new ArgumentException("The descriptor " + descriptor + " does not support any supported rules");
		}
	}
}
