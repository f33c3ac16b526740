// Stand-in for System.DirectoryServices.AccountManagement (Mono lacks it): the types and members
// Raven.Database references. Active Directory is not there, so each call says so.
using System.Collections.Generic;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Enums, Dispose and inherited List members work; the context constructor, Sid, Save,
    /// FindByIdentity, GetAuthorizationGroups, Members and PrincipalCollection's Contains and Add
    /// all throw PlatformNotSupportedException, where the real library queries a directory.
    /// </summary>
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public enum IdentityType { SamAccountName, Name, UserPrincipalName, DistinguishedName, Sid, Guid }

    public class PrincipalServerDownException : Exception { }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { throw new PlatformNotSupportedException(); }
        public void Dispose() { }
    }

    public class Principal : IDisposable
    {
        public SecurityIdentifier Sid { get { throw new PlatformNotSupportedException(); } }
        public void Save() { throw new PlatformNotSupportedException(); }
        public void Dispose() { }
    }

    public class PrincipalSearchResult<T> : List<T>, IDisposable
    {
        public void Dispose() { }
    }

    public class PrincipalCollection : List<Principal>
    {
        public new bool Contains(Principal principal) { throw new PlatformNotSupportedException(); }
        public new void Add(Principal principal) { throw new PlatformNotSupportedException(); }
    }

    public class UserPrincipal : Principal
    {
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) { throw new PlatformNotSupportedException(); }
        public PrincipalSearchResult<Principal> GetAuthorizationGroups() { throw new PlatformNotSupportedException(); }
    }

    public class GroupPrincipal : Principal
    {
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) { throw new PlatformNotSupportedException(); }
        public PrincipalCollection Members { get { throw new PlatformNotSupportedException(); } }
    }
}
