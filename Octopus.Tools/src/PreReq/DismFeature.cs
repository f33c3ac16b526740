/*
 * Immutable pair of a Windows feature name and its state, set once in the constructor and exposed
 * read-only.
 */
namespace Octopus.Tools.PreReq
{
    public class DismFeature
    {
        private readonly string featureName;
        private readonly DismFeatureState state;

        /// <summary>
        /// Neither argument is checked, so a null name is stored as given.
        /// </summary>
        public DismFeature(string featureName, DismFeatureState state)
        {
            this.featureName = featureName;
            this.state = state;
        }

        public DismFeatureState State
        {
            get { return state; }
        }

        public string FeatureName
        {
            get { return featureName; }
        }
    }
}
