using System;
using System.Collections.Generic;
using Octopus.Platform.Web.Security;

namespace Octopus.Platform.Web.Api
{
    /// <summary>
    /// Describes how an operation is answered: the responder type that answers it, the rules that
    /// run around it, and the resource types it deals in. Every operation starts closed: open to
    /// authenticated administrators only, read-only for the guest, and a save must name existing
    /// documents; the descriptor extensions open it up.
    /// </summary>
    public abstract class ResponseDescriptor : IResponseDescriptor, IHaveRules<IAuthorizationRule>, IHaveRules<IAfterRule>, IRelevant, IHaveDescription
    {
        readonly Type responderImplementationType;

        protected ResponseDescriptor(Type responderImplementationType)
        {
            this.responderImplementationType = responderImplementationType;
            Rules = new List<IRule> { new AuthenticatedRule(), new ReadOnlyGuestAccessRule(), new AdministratorsOnlyRule() };
            if (this is IHaveRules<IPersistenceRule>)
                Rules.Add(new ReferencedDocumentsMustExistRule());
            ResourceTypes = new List<Type>();
        }

        public List<IRule> Rules { get; private set; }

        public List<Type> ResourceTypes { get; set; }

        public string Description { get; set; }

        public Type GetResponderType()
        {
            return responderImplementationType;
        }
    }

    /// <summary>
    /// A descriptor that runs rules of the given kind.
    /// </summary>
    public interface IHaveRules<TRule> : IHaveRules where TRule : IRule
    {
    }
}
