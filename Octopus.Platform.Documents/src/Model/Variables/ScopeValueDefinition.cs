using Octopus.Platform.Model;

namespace Octopus.Platform.Documents.Model.Variables
{
    /// <summary>
    /// One value a scope field can take, with the name shown for it.
    /// </summary>
    public class ScopeValueDefinition
    {
        public ScopeField Field { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
