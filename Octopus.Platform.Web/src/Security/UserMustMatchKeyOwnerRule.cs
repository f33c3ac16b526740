/*
 * Ties API key access to the userId route parameter. When a key is loaded, and before a submitted
 * resource is mapped onto a stored key, Check compares the key's UserId with that parameter,
 * ignoring case, and sets a veto message if they differ. The rule never invalidates the entity
 * tag.
 */
using System;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Web.Api;

namespace Octopus.Platform.Web.Security
{
    public class UserMustMatchKeyOwnerRule: PersistenceRule<ApiKey, ApiKeyResource>, ILoadRule
    {
        public override string Description
        {
            get { return "The key must belong to the user specified in the request path."; }
        }

        public bool InvalidatesETag
        {
            get { return false; }
        }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            var key = (ApiKey) model;
            Check(context, key);
        }

        static void Check(ISpecialRuleContext context, ApiKey key)
        {
            string userId = context.Parameters.userId;
            
            // A missing route parameter is null, which never equals a non-null UserId, so that
            // case is vetoed too.
            if (!key.UserId.Equals(userId, System.StringComparison.OrdinalIgnoreCase))
            {
                context.VetoResponse = "The key is not owned by the specified user.";
            }
        }

        protected override void BeforeMap(ApiKey model, ApiKeyResource resource, ISpecialRuleContext context)
        {
            Check(context, model);
        }
    }
}
