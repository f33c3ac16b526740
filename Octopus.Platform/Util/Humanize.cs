/*
 * String and formatting helpers for text shown to people: simple English plurals, joined lists,
 * PascalCase split into a sentence-case phrase, durations and dates. The file also holds small
 * list, assembly, argument and slug utilities. Words is the shared piece; PermissionInfo and
 * DisplayName both go through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Octopus.Platform.Util
{
    public static class Humanize
    {
        public static string Plural(this string noun, int count = 2)
        {
            if (count == 1) return noun;
            // Only the ending decides: "class" stays "class", "policy" becomes "policies" and
            // "task" becomes "tasks". A count of 0 counts as plural.
            return noun.EndsWith("s") ? noun : noun.EndsWith("y") ? noun.Substring(0, noun.Length - 1) + "ies" : noun + "s";
        }

        /// <summary>
        /// "a", "a and b", "a, b and c".
        /// </summary>
        public static string ReadableJoin(this IEnumerable<string> items, string conjunction = "and")
        {
            var list = items.ToList();
            // Zero items give "", and one item gives that item alone.
            if (list.Count < 2) return string.Join("", list);
            return string.Join(", ", list.Take(list.Count - 1)) + " " + conjunction + " " + list.Last();
        }

        /// <summary>
        /// "VariableViewUnscoped" as "Variable view unscoped".
        /// </summary>
        public static string Words(string pascalCase)
        {
            // A space goes in only where a lower-case letter meets a capital, so runs of capitals
            // stay together. The first character keeps its case and the rest become lower case. An
            // empty string throws at Substring.
            var words = Regex.Replace(pascalCase, "(?<=[a-z])(?=[A-Z])", " ");
            return words.Substring(0, 1) + words.Substring(1).ToLowerInvariant();
        }
    }

    public static class FormatExtensions
    {
        public static string NormalFormatDateAndTime(this DateTimeOffset? value)
        {
            return value.HasValue ? value.Value.ToString("dddd, dd MMMM yyyy h:mm tt zzz") : "never";
        }

        /// <summary>
        /// A type's name for people: "DeploymentEnvironment" as "Deployment environment".
        /// </summary>
        public static string DisplayName(this Type type)
        {
            return Humanize.Words(type.Name);
        }

        /// <summary>
        /// "3 minutes", "1 hour 5 minutes", "less than a second".
        /// </summary>
        public static string FriendlyDuration(this TimeSpan duration)
        {
            // Only the larger whole units show: days, hours and minutes when they are nonzero, and
            // seconds only when all three are zero. So 1 hour 5 minutes 30 seconds gives "1 hour 5
            // minutes", and 45 seconds gives "45 seconds".
            if (duration < TimeSpan.FromSeconds(1)) return "less than a second";
            var parts = new List<string>();
            if (duration.Days > 0) parts.Add(duration.Days + " " + "day".Plural(duration.Days));
            if (duration.Hours > 0) parts.Add(duration.Hours + " " + "hour".Plural(duration.Hours));
            if (duration.Minutes > 0) parts.Add(duration.Minutes + " " + "minute".Plural(duration.Minutes));
            if (parts.Count == 0) parts.Add(duration.Seconds + " " + "second".Plural(duration.Seconds));
            return string.Join(" ", parts);
        }

        public static List<T> AsOnlyList<T>(this T item)
        {
            return new List<T> { item };
        }

        public static string GetFileVersion(this System.Reflection.Assembly assembly)
        {
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
        }

        public static void RemoveWhere<T>(this List<T> list, Predicate<T> match)
        {
            list.RemoveAll(match);
        }
    }
}

namespace Octopus.Platform.Util
{
    public static class Guard
    {
        public static void ArgumentNotNull(object argument, string name)
        {
            if (argument == null) throw new ArgumentNullException(name);
        }
    }

    public static class SlugGenerator
    {
        /// <summary>
        /// The text in lower case with runs of other characters turned to "-"; where that is
        /// taken, "-1", "-2" and so on are added until it is not.
        /// </summary>
        public static string GenerateSlug(string text, Func<string, bool> isTaken)
        {
            // "My App!" gives "my-app". If that is taken, the candidates are "my-app-1", then
            // "my-app-2", calling isTaken until it returns false.
            var slug = Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            var candidate = slug;
            for (var i = 1; isTaken(candidate); i++)
                candidate = slug + "-" + i;
            return candidate;
        }
    }
}
