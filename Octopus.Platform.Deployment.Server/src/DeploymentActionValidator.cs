/*
 * Holds a list of required-property rules, added by chained Require calls. GetValidationErrors
 * runs every rule in the order it was added against an action's and a step's properties, and each
 * rule whose property is missing or blank adds one ValidationError.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Documents.Model;

namespace Octopus.Platform.Deployment.Server
{
    public class DeploymentActionValidator : IDeploymentActionValidator
    {
        readonly IList<Action<PropertiesDictionary, PropertiesDictionary, IList<ValidationError>>> validators = new List<Action<PropertiesDictionary, PropertiesDictionary, IList<ValidationError>>>();

        public IEnumerable<ValidationError> GetValidationErrors(PropertiesDictionary actionProperties, PropertiesDictionary stepProperties)
        {
            var result = new List<ValidationError>();

            foreach (var validator in validators)
                validator(actionProperties, stepProperties, result);

            return result;
        }

        /// <summary>
        /// Returns this so that calls can be chained. A null argument throws before any rule is
        /// added.
        /// </summary>
        public DeploymentActionValidator Require(string property, string prompt)
        {
            if (property == null)
                throw new ArgumentNullException("property");
            if (prompt == null)
                throw new ArgumentNullException("prompt");

            validators.Add((actionProperties, stepProperties, errors) =>
            {
                PropertyValue value;
                bool success = actionProperties.TryGetValue(property, out value);

                // The step dictionary is read only when the action lacks the key, so a blank
                // action value is an error even if the step has a value.
                if (!success)
                    success = stepProperties.TryGetValue(property, out value);

                if (!success || IsEmpty(value))
                    errors.Add(new ValidationError(prompt, property));
            });

            return this;
        }

        bool IsEmpty(PropertyValue value)
        {
            // An encrypted value always counts as present. Only cleartext is checked for being
            // null, empty or whitespace.
            return !value.IsEncrypted && string.IsNullOrWhiteSpace(value.CleartextValue);
        }
    }
}
