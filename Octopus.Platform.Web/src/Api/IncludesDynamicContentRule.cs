/*
 * Does no work when a model is loaded; its one effect is to report that the entity tag is
 * invalidated.
 */
namespace Octopus.Platform.Web.Api
{
    public class IncludesDynamicContentRule : ILoadRule
    {
        public string Description
        {
            get { return ""; }
        }

        public bool InvalidatesETag
        {
            get { return true; }
        }

        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
        }
    }
}
