/*
 * Tidies plain email text by removing angle-bracketed links and cutting long bare URLs down to
 * scheme and host. It then collapses extra spaces, trailing blanks and empty lines. Clean applies
 * these steps in a fixed order: the link removals come first because they leave gaps that the
 * whitespace steps then tidy.
 */
using System;
using System.Text.RegularExpressions;

namespace TormeRa.Readers
{
    public static class EmailLinkCleaner
    {
        public const int MaxBareUrlLength = 80;

        /// <summary>
        /// Matches whole links in angle brackets with an optional "URL:" prefix, such as
        /// "&lt;mailto:a@b&gt;", and removes them along with the brackets.
        /// </summary>
        private static readonly Regex BracketedLinkRegex = new Regex(
            @"<\s*(?:URL:\s*)?(?:https?|ftp|mailto|tel|cid):[^<>\s]*\s*>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Group 1 is the scheme and group 2 runs up to the first '/', '?', '#', quote or angle
        /// bracket, so it keeps the host together with any port or user part.
        /// </summary>
        private static readonly Regex BareUrlRegex = new Regex(
            @"\b(https?|ftp)://([^\s/?#<>""']+)[^\s<>""']*",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex RepeatedSpacesRegex = new Regex(
            @"[ \t]{2,}",
            RegexOptions.Compiled);

        private static readonly Regex TrailingSpacesRegex = new Regex(
            @"[ \t]+(?=\r?\n|$)",
            RegexOptions.Compiled);

        private static readonly Regex ExtraEmptyLinesRegex = new Regex(
            @"(?:\r?\n){3,}",
            RegexOptions.Compiled);

        /// <summary>
        /// Null or empty input is returned unchanged. Trailing blanks are removed after spaces are
        /// collapsed, and three or more line breaks become two Environment.NewLine sequences.
        /// </summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string cleaned = BracketedLinkRegex.Replace(text, string.Empty);
            cleaned = BareUrlRegex.Replace(cleaned, ShortenLongUrl);
            cleaned = RepeatedSpacesRegex.Replace(cleaned, " ");
            cleaned = TrailingSpacesRegex.Replace(cleaned, string.Empty);
            cleaned = ExtraEmptyLinesRegex.Replace(
                cleaned,
                Environment.NewLine + Environment.NewLine);
            return cleaned.Trim();
        }

        private static string ShortenLongUrl(Match match)
        {
            if (match.Length <= MaxBareUrlLength)
            {
                return match.Value;
            }

            return match.Groups[1].Value + "://" + match.Groups[2].Value;
        }
    }
}
