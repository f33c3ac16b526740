/*
 * A document that points to its variable set by id.
 */
namespace Octopus.Platform.Documents.Model.Variables
{
    public interface IHaveVariables : IDocument
    {
        string VariableSetId { get; set; }
    }
}
