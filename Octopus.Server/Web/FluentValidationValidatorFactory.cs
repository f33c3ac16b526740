/*
 * Adapts FluentValidation validators to Nancy's model validation. Create looks up an IValidator<T>
 * for the bound type in the Autofac container and wraps it. The wrapper runs it and turns its
 * failures into Nancy's errors, keyed by property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Nancy;
using Nancy.Validation;

namespace Octopus.Server.Web
{
    /// <summary>
    /// Validates a bound resource with the FluentValidation validator registered for its type, if any.
    /// </summary>
    public class FluentValidationValidatorFactory : IModelValidatorFactory
    {
        readonly ILifetimeScope container;

        public FluentValidationValidatorFactory(ILifetimeScope container)
        {
            this.container = container;
        }

        public IModelValidator Create(Type modelType)
        {
            object validator;
            // Closes IValidator<> over the model type, so a resource type R is looked up as
            // IValidator<R>; where the container has no such registration, the factory returns
            // null.
            return container.TryResolve(typeof(IValidator<>).MakeGenericType(modelType), out validator)
                ? new Validator((IValidator)validator, modelType)
                : null;
        }

        class Validator : IModelValidator
        {
            readonly IValidator validator;

            public Validator(IValidator validator, Type modelType)
            {
                this.validator = validator;
                ModelType = modelType;
                // The descriptor carries an empty rule list, so the rules exist only inside the
                // FluentValidation validator that Validate runs.
                Description = new ModelValidationDescriptor(new ModelValidationRule[0], modelType);
            }

            public ModelValidationDescriptor Description { get; private set; }

            public Type ModelType { get; private set; }

            public ModelValidationResult Validate(object instance, NancyContext context)
            {
                var result = validator.Validate(new ValidationContext<object>(instance));
                // The failures of each property form one list under that property's name: two
                // failures on Name give one key holding two errors.
                return new ModelValidationResult(result.Errors
                    .GroupBy(e => e.PropertyName)
                    .ToDictionary(g => g.Key, g => (IList<ModelValidationError>)g.Select(e => new ModelValidationError(e.PropertyName, e.ErrorMessage)).ToList()));
            }
        }
    }
}
