/*
 * Lets an object add its own entries to a shared variable collection.
 */
namespace Octopus.Platform.Documents.Model.Variables
{
    public interface IContributeVariables
    {
        void ContributeVariables(VariableCollection variables);
    }
}
