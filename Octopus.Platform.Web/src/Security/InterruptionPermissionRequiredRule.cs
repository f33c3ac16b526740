namespace Octopus.Platform.Web.Security
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using Documents.Model;
	using Documents.Model.ServerTasks;
	using Octopus.Client.Model;
	using Platform.Security.Permissions;
	using Platform.Util;
	using Api;

	/// <summary>
	///     A rule implementation that determines whether the user is authorized to view
	///     the interruption based on the project/environment for which the interruption
	///     was generated, *and* who the responsible teams for the interruption are.
	/// </summary>
	public class InterruptionPermissionRequiredRule : PersistenceRule<Interruption, InterruptionResource>, ILoadRule, IQueryRule
	{
		private readonly Permission permission;
		static readonly MethodInfo AnyMethod = typeof (Enumerable).GetMethods(BindingFlags.Static | BindingFlags.Public)
			.Single(m => m.Name == "Any" && m.GetParameters().Length == 2)
			.MakeGenericMethod(typeof (string));
		static readonly PropertyInfo ResponsibleTeamIdsProperty = typeof (Interruption).GetProperty("ResponsibleTeamIds");

		public InterruptionPermissionRequiredRule(Permission permission)
		{
			this.permission = permission;
		}

		public override string Description
		{
			get
			{
				return string.Format("Users must be in a responsible team and have the `InterruptionViewSubmitResponsible` permission, or have the `{0}` permission in the project/environment that generated the interruption.", permission);
			}
		}

		public IQueryable<TModel> Customize<TModel>(IQueryable<TModel> query, ISpecialRuleContext context = null)
		{
			if (typeof (TModel) != typeof (Interruption)) throw new InvalidOperationException("This rule acts only on the Interruption model type.");

			if (!OctopusPrincipal.Current.IsAuthorizedFor(permission, "environments-*", "projects-*"))
			{
				OctopusPrincipal.Current.VerifyAuthorizedFor(Permission.InterruptionViewSubmitResponsible, "environments-*", "projects-*");
			}

			IList<RestrictedGrant> selfRestrictions = null;
			if (OctopusPrincipal.Current.IsAuthorizedFor(Permission.InterruptionViewSubmitResponsible, "environments-*", "projects-*"))
			{
				selfRestrictions = OctopusPrincipal.Current.GetRestrictions(Permission.InterruptionViewSubmitResponsible);
			}

			IList<RestrictedGrant> broadRestrictions = null;
			if (OctopusPrincipal.Current.IsAuthorizedFor(permission, "environments-*", "projects-*"))
			{
				broadRestrictions = OctopusPrincipal.Current.GetRestrictions(permission);
			}

			return (IQueryable<TModel>)CustomizeInterruptions((IQueryable<Interruption>)query, OctopusPrincipal.Current.GetTeams(), selfRestrictions, broadRestrictions);
		}

		/// <summary>
		/// Customizes the interruptions in accordance to permissions.
		/// </summary>
		/// <param name="query">The query to customize</param>
		/// <param name="teamIds">The teams the current user is a member of</param>
		/// <param name="selfRestrictions">The InterruptionViewSubmitResponsible permissions the current user has</param>
		/// <param name="broadRestrictions">The InterruptionViewSubmit (global/overriding responsibility) permissions the current user has</param>
		/// <returns>query customized to only return interruptions the user should see</returns>
		IQueryable<Interruption> CustomizeInterruptions(IQueryable<Interruption> query, IEnumerable<string> teamIds, IEnumerable<RestrictedGrant> selfRestrictions, IEnumerable<RestrictedGrant> broadRestrictions)
		{
			if (broadRestrictions == null && selfRestrictions == null)
				throw new InvalidOperationException("Expected an assertion for at least some permission before attempting query customization.");
			var doc = Expression.Parameter(typeof(Interruption));

			var finalPredicate = new List<Expression>();
			
			// User has permission based on the project and environment the interruption is linked to
			// (irrespective of whether they are a member of the responsible teams)
			if (broadRestrictions != null)
			{
				Expression overrideRightsExpression;
				var broadRule = new ScopedPermissionRequiredRule(typeof(Interruption), permission);
				if (!broadRule.GetRestrictingClause<Interruption>(broadRestrictions, doc, out overrideRightsExpression))
					return query;

				finalPredicate.Add(overrideRightsExpression);
			}

			// User has permission just because they are a member of the responsible team. Generally
			// this means that they are an escalation team member
			if (selfRestrictions != null)
			{
				var responsibleTeamIdsScope = new List<Expression>();

				// User has permission if they are in the right project/environment
				Expression rightProjectEnvironmentExpression;
				var inScopeRule = new ScopedPermissionRequiredRule(typeof(Interruption), Permission.InterruptionViewSubmitResponsible);
				if (inScopeRule.GetRestrictingClause<Interruption>(selfRestrictions, doc, out rightProjectEnvironmentExpression))
					responsibleTeamIdsScope.Add(rightProjectEnvironmentExpression);

				// For each relevant team, check if that team exists in the responsible team ids of the current interruption
				var responsibleTeamIdsExpression = Expression.Convert(Expression.Property(doc, ResponsibleTeamIdsProperty), typeof(IEnumerable<string>));
				var teamIdExpressions = new List<Expression>();
				foreach (var teamId in teamIds)
				{
					var teamIdConstant = Expression.Constant(teamId, typeof(string));
					var param = Expression.Parameter(typeof(string));
					var body = Expression.Equal(param, teamIdConstant);
					var teamPredicate = Expression.Lambda<Func<string, bool>>(body, param);
					var expression = Expression.Call(AnyMethod, responsibleTeamIdsExpression, teamPredicate);
					teamIdExpressions.Add(expression);
				}

				// User has permission if the interruption is for a team they are a member of
				Expression belongsToYourTeamExpression = teamIdExpressions.Aggregate(Expression.OrElse);
				responsibleTeamIdsScope.Add(belongsToYourTeamExpression);

				var selfTenantExpression = responsibleTeamIdsScope.Aggregate(Expression.AndAlso);

				finalPredicate.Add(selfTenantExpression);
			}

			var usePredicate = finalPredicate.Aggregate(Expression.OrElse);
			var where = Expression.Lambda<Func<Interruption, bool>>(usePredicate, doc);
			return query.Where(where);
		}

		public bool InvalidatesETag
		{
			get { return false; }
		}

		public void Loaded(object model, object resource, ISpecialRuleContext context)
		{
			RestrictOnModel((Interruption) model);
		}

		protected override void BeforeMap(Interruption model, InterruptionResource resource, ISpecialRuleContext context)
		{
			RestrictOnModel(model);
		}

		protected override void AfterStore(Interruption model, InterruptionResource resource, ISpecialRuleContext context)
		{
			RestrictOnModel(model);
		}

		void RestrictOnModel(Interruption model)
		{
			if (model == null)
				return;
			VerifyAuthorizedFor(model);
		}

		/// <summary>
		/// Determines whether the current user is authorized to view the specified interruption. If not, access is denied.
		/// </summary>
		/// <param name="interruption">The <see cref="Interruption"/> to verify</param>
		public void VerifyAuthorizedFor(Documents.Model.ServerTasks.Interruption interruption)
		{
			if (!IsAuthorizedFor(interruption))
			{
				OctopusPrincipal.Current.NotAllowed(permission, string.Format("You don't have the '{0}' permission in the project and environment to which the interruption applies, and either don't have permission to view/submit interruptions that you're responsible for, or don't belong to any of the teams responsible for this interruption.", permission));
			}
		}

		/// <summary>
		/// Determines whether the current user is authorized to view the specified interruption.
		/// </summary>
		/// <param name="interruption">The interruption to verify</param>
		/// <returns>true if the current user is authorized to access the specified interruption, otherwise false.</returns>
		public bool IsAuthorizedFor(Documents.Model.ServerTasks.Interruption interruption)
		{
			// Users holding the permission in the right project/environment can view interruptions
			if (OctopusPrincipal.Current.IsAuthorizedFor(permission,interruption.ProjectId,interruption.EnvironmentId))
				return true;

			// Users who are responsible for the interruption can view interruptions with
			// the InterruptionViewSubmitResponsible permission (also need to be in the
			// correct project and environment)
			if (interruption.ResponsibleTeamIds == null || !interruption.ResponsibleTeamIds.Any())
				return false;

			if (!OctopusPrincipal.Current.IsAuthorizedFor(Permission.InterruptionViewSubmitResponsible, interruption.ProjectId, interruption.EnvironmentId))
				return false;

			var memberships = OctopusPrincipal.Current.GetTeams();
			return interruption.ResponsibleTeamIds.Any(t => memberships.Contains(t, StringComparer.OrdinalIgnoreCase));
		}
	}
}
