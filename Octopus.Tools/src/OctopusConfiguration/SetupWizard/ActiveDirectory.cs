using System;
using System.Net.NetworkInformation;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard
{
    public static class ActiveDirectory
    {
        public static bool IsMachineConnectedToDomain()
        {
            return !string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName);
        }

        /// <summary>
        /// The DOMAIN\name form of a WinNT directory path such as WinNT://DOMAIN/name.
        /// </summary>
        public static string GetDomainName(string path)
        {
            var parts = path.Substring(path.IndexOf("://", StringComparison.Ordinal) + 3).Split('/');
            return parts[0] + "\\" + parts[parts.Length - 1];
        }
    }
}
