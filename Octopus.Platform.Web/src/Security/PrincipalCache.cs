using System;
using System.Collections.Concurrent;

namespace Octopus.Platform.Web.Security
{
    /// <summary>
    /// The principals of recent requests by the key they authenticated with; cleared whenever a
    /// change may alter users, teams or roles.
    /// </summary>
    public class PrincipalCache : IPrincipalCache
    {
        readonly ConcurrentDictionary<string, OctopusPrincipal> principals = new ConcurrentDictionary<string, OctopusPrincipal>();

        public OctopusPrincipal GetOrAdd(string key, Func<string, OctopusPrincipal> create)
        {
            OctopusPrincipal principal;
            if (principals.TryGetValue(key, out principal)) return principal;
            principal = create(key);
            return principal == null ? null : principals.GetOrAdd(key, principal);
        }

        public void Invalidate()
        {
            principals.Clear();
        }
    }
}
