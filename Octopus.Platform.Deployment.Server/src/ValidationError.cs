/*
 * Pairs a message with the name of the property it concerns. DeploymentActionValidator creates one
 * for each failed rule, using the Require prompt as the message.
 */
namespace Octopus.Platform.Deployment.Server
{
    public class ValidationError
    {
        private readonly string errorMessage;
        private readonly string propertyName;

        public ValidationError(string errorMessage, string propertyName)
        {
            this.errorMessage = errorMessage;
            this.propertyName = propertyName;
        }

        public string ErrorMessage
        {
            get { return errorMessage; }            
        }

        public string PropertyName
        {
            get { return propertyName; }            
        }
    }
}
