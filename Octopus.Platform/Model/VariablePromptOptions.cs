/*
 * Prompt settings for a variable: its label, description and whether it is required. Clone copies
 * all three into a new instance.
 */
namespace Octopus.Platform.Model
{
    public class VariablePromptOptions
    {
        public string Label { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }

        public VariablePromptOptions Clone()
        {
            return new VariablePromptOptions { Label = Label, Description = Description, Required = Required };
        }
    }
}
