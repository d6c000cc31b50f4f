/*
 * Turns free-form extension lists into normalized sets and tests membership. Each extension is
 * trimmed, stripped of leading dots and lower-cased before it is stored or compared, so ".TXT" and
 * "txt" are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeRa
{
    public static class FileExtensionMatcher
    {
        private static readonly char[] Separators = { ' ', '\t', '\r', '\n', ',', ';' };

        /// <summary>
        /// Splits on spaces, tabs, line breaks, commas and semicolons, so ".TXT, log;.md" gives
        /// {txt, log, md}. A null or blank input gives an empty set, and the set also ignores case.
        /// </summary>
        public static HashSet<string> ParseExtensions(string extensions)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(extensions))
                return result;

            foreach (string token in extensions.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string normalized = NormalizeExtension(token);
                if (!string.IsNullOrWhiteSpace(normalized))
                    result.Add(normalized);
            }

            return result;
        }

        public static bool ContainsExtension(ISet<string> extensions, string extension)
        {
            if (extensions == null || extensions.Count == 0)
                return false;

            string normalized = NormalizeExtension(extension);
            return !string.IsNullOrWhiteSpace(normalized) && extensions.Contains(normalized);
        }

        public static bool ContainsExtension(string extensions, string extension)
        {
            return ContainsExtension(ParseExtensions(extensions), extension);
        }

        public static string NormalizeExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return "";

            // TrimStart removes every leading dot, so "..md" becomes "md".
            return extension.Trim().TrimStart('.').ToLowerInvariant();
        }

        /// <summary>
        /// Joins with spaces and pads both ends, so ["TXT", ".log"] gives " .txt .log ". Null gives
        /// "", while an empty list gives two spaces.
        /// </summary>
        public static string ToExtensionsFilter(IEnumerable<string> extensions)
        {
            if (extensions == null)
                return "";

            return " " + string.Join(" ", extensions
                .Select(NormalizeExtension)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => "." + x)) + " ";
        }
    }
}
