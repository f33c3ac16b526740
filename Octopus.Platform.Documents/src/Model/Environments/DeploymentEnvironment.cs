/*
 * An environment document with a SortOrder key for ordering. As a variable contributor, it adds
 * its Id and Name to a VariableCollection under the environment's special variable names.
 */
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Environments
{
    public class DeploymentEnvironment : IDocument, IContributeVariables
    {
        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Environment.Id, Id);
            variables.Add(SpecialVariables.Environment.Name, Name);
        }
    }
}
