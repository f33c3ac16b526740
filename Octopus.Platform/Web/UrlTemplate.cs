using System;
using System.Text.RegularExpressions;

namespace Octopus.Platform.Web
{
    public static class UrlTemplate
    {
        /// <summary>
        /// Replaces each {name} of the template by the value of the parameter object's member of that
        /// name, without regard to case, URL-encoded; a token without a member is left out.
        /// </summary>
        public static string Resolve(string template, object parameters)
        {
            return Regex.Replace(template, @"\{([^}]+)\}", match =>
            {
                var name = match.Groups[1].Value.TrimStart('*');
                var property = parameters.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                var value = property == null ? null : property.GetValue(parameters);
                return value == null ? string.Empty : Uri.EscapeDataString(Convert.ToString(value));
            });
        }
    }
}
