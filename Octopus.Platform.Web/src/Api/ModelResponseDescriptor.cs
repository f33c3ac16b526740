/*
 * Abstract response descriptor that passes the responder type to its base and also records the
 * model type it describes, exposed as ModelType.
 */
using System;

namespace Octopus.Platform.Web.Api
{
    public abstract class ModelResponseDescriptor : ResponseDescriptor
    {
        readonly Type modelType;

        protected ModelResponseDescriptor(Type modelType, Type responderImplementationType)
            : base(responderImplementationType)
        {
            this.modelType = modelType;
        }

        public Type ModelType
        {
            get { return modelType; }
        }
    }
}
