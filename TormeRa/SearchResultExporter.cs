/*
 * Converts HTML to readable plain text and writes search results as CSV. WriteCsv emits one header
 * row and then one row per result entry. Each row takes the file name and path from the entry's
 * key, reads the three file dates from disk at export time, and lists which search words occur in
 * the entry's text lines. Every cell, header or data, goes through FormatCsvValue, so quoting is
 * applied the same way throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace TormeRa
{
    public static class SearchResultExporter
    {
        public static string HtmlToPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return "";

            // Block-level breaks are inserted before tag stripping so the text
            // keeps a readable line layout instead of one long run of text.
            var normalized = Regex.Replace(html, @"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            normalized = Regex.Replace(normalized, @"<\s*br\s*/?\s*>", Environment.NewLine, RegexOptions.IgnoreCase);
            normalized = Regex.Replace(normalized, @"</\s*(p|div|tr|table|li|h[1-6])\s*>", Environment.NewLine, RegexOptions.IgnoreCase);
            // Tags are stripped before decoding so that an encoded "&lt;b&gt;" survives as literal
            // text instead of being removed as a tag.
            normalized = Regex.Replace(normalized, @"<[^>]+>", "");
            normalized = WebUtility.HtmlDecode(normalized);
            // Collapses runs of spaces, tabs, form feeds and vertical tabs into one space and
            // leaves line breaks in place.
            normalized = Regex.Replace(normalized, @"[ \t\f\v]+", " ");
            // Removes spaces around each break and turns every break style into
            // Environment.NewLine.
            normalized = Regex.Replace(normalized, @" *(\r\n|\r|\n) *", Environment.NewLine);
            // Three or more breaks in a row become one blank line, so five breaks become two.
            normalized = Regex.Replace(normalized, @"(\r\n|\r|\n){3,}", Environment.NewLine + Environment.NewLine);

            return normalized.Trim();
        }

        /// <summary>
        /// A null writer throws, but a null result writes nothing, not even the header row. An
        /// empty separator falls back to ";".
        /// </summary>
        public static void WriteCsv(TextWriter writer, IDictionary<string, List<string>> searchResult, CsvSearchResultExportOptions options)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            if (searchResult == null)
                return;

            options = options ?? new CsvSearchResultExportOptions();
            string separator = string.IsNullOrEmpty(options.Separator) ? ";" : options.Separator;
            string[] headers = NormalizeHeaders(options.ColumnHeaders);

            writer.WriteLine(string.Join(separator, headers.Select(header => FormatCsvValue(header, separator, options.UseQuotes))));

            foreach (var entry in searchResult)
            {
                string filePath = entry.Key ?? "";
                // The entry's values are the lines searched for words. Null lists and a null word
                // array count as empty.
                var matchedKeywords = FindMatchedKeywords(entry.Value ?? new List<string>(), options.SearchWords ?? new string[0], options.CaseSensitive, options.MatchWord);

                // Matched words are always joined with ";", whatever separator is chosen.
                string[] values = new[] {
                    Path.GetFileName(filePath),
                    filePath,
                    GetFileDate(filePath, FileDateKind.Created),
                    GetFileDate(filePath, FileDateKind.Modified),
                    GetFileDate(filePath, FileDateKind.LastAccess),
                    string.Join(";", matchedKeywords)
                };

                writer.WriteLine(string.Join(separator, values.Select(value => FormatCsvValue(value, separator, options.UseQuotes))));
            }
        }

        /// <summary>
        /// Six or more headers are cut to the first six. Fewer, or null, fall back to all six
        /// defaults, so the two are never mixed.
        /// </summary>
        private static string[] NormalizeHeaders(string[] headers)
        {
            if (headers != null && headers.Length >= 6)
                return headers.Take(6).ToArray();

            return new[] {
                "File name",
                "Path",
                "Created Date",
                "Modified Date",
                "Last Access Date",
                "Terms Matched"
            };
        }

        private static string FormatCsvValue(string value, string separator, bool useQuotes)
        {
            value = value ?? "";
            if (!useQuotes)
                return value;

            // Embedded quotes are doubled, so He said "hi" becomes "He said ""hi""". Without
            // quoting, the value is written as it is.
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private enum FileDateKind
        {
            Created,
            Modified,
            LastAccess
        }

        /// <summary>
        /// Any exception while reading a date yields an empty cell instead of stopping the export.
        /// </summary>
        private static string GetFileDate(string filePath, FileDateKind kind)
        {
            try
            {
                DateTime date;
                switch (kind)
                {
                    case FileDateKind.Modified:
                        date = File.GetLastWriteTime(filePath);
                        break;
                    case FileDateKind.Created:
                        date = File.GetCreationTime(filePath);
                        break;
                    default:
                        date = File.GetLastAccessTime(filePath);
                        break;
                }

                // Passing a DateTimeFormatInfo selects its general pattern, so dates follow the
                // current UI culture's format.
                return date.ToString(CultureInfo.CurrentUICulture.DateTimeFormat);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each word is added at most once, in the order it is first found across the lines. For
        /// example, lines "a cat" and "dog" with the words dog and cat give cat, then dog.
        /// </summary>
        private static List<string> FindMatchedKeywords(IEnumerable<string> sentences, IEnumerable<string> words, bool caseSensitive, bool matchWord)
        {
            var matchedKeywords = new List<string>();
            StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            RegexOptions regexOptions = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;

            foreach (string sentence in sentences ?? Enumerable.Empty<string>())
            {
                foreach (string word in words ?? Enumerable.Empty<string>())
                {
                    // The duplicate check is case-sensitive, so "Cat" and "cat" in the word list
                    // can both be reported.
                    if (string.IsNullOrWhiteSpace(word) || matchedKeywords.Contains(word))
                        continue;

                    // With MatchWord, the escaped word must sit between word boundaries, so "cat"
                    // matches "a cat." but not "catalog".
                    bool isMatch = matchWord
                        ? Regex.IsMatch(sentence ?? "", "\\b" + Regex.Escape(word) + "\\b", regexOptions)
                        : (sentence ?? "").IndexOf(word, comparison) >= 0;

                    if (isMatch)
                        matchedKeywords.Add(word);
                }
            }

            return matchedKeywords;
        }
    }
}
