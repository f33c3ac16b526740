using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Octopus.Platform.Web
{
    public static class UrlTemplate
    {
        /// <summary>
        /// Replaces each {name} of the template by the value of the parameter object's member of that
        /// name, without regard to case, URL-encoded; {/name} adds "/value" and {?a,b} a query of
        /// the values given. A token without a value is left out.
        /// </summary>
        public static string Resolve(string template, object parameters)
        {
            return Regex.Replace(template, @"\{([/?]?)([^}]+)\}", match =>
            {
                var values = match.Groups[2].Value.Split(',')
                    .Select(name => new { name, value = Value(parameters, name) })
                    .Where(v => v.value != null).ToList();
                switch (match.Groups[1].Value)
                {
                    case "/": return string.Concat(values.Select(v => "/" + v.value));
                    case "?": return values.Count == 0 ? "" : "?" + string.Join("&", values.Select(v => v.name + "=" + v.value));
                    default: return values.Count == 0 ? "" : values[0].value;
                }
            });
        }

        static string Value(object parameters, string name)
        {
            var property = parameters.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            var value = property == null ? null : property.GetValue(parameters);
            return value == null ? null : Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
