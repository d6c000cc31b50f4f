/*
 * Extracts plain text from an OFD package, a ZIP archive of XML parts. OFD.xml names each document
 * root, each document lists its pages and template pages, and the TextObject/TextCode elements of
 * each page become positioned text runs. All archive entries are first indexed by normalized,
 * case-insensitive path, and each part reference is resolved against the referring part's folder
 * before lookup. Runs from a page's templates and from the page itself are merged, grouped into
 * lines by vertical position, and joined with spaces where horizontal gaps are wide; pages are
 * separated by blank lines. Failures are reported through the logging callback and yield null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TormeRa.Readers
{
    public class OfdReader : IFileReader
    {
        /// <summary>
        /// Upper bound on a part's uncompressed size, 64 MiB (67,108,864 bytes); a larger part
        /// aborts the whole read.
        /// </summary>
        private const long MaxEntryBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Receives the file path and a message when reading fails; when null, failures are silent.
        /// </summary>
        private readonly Action<string, string> _logError;
        public OfdReader(Action<string, string> logError) { _logError = logError; }

        /// <summary>
        /// Accepts the extension with or without a leading dot, in any case; a null extension
        /// yields false.
        /// </summary>
        public bool CanRead(string fileExtension)
        {
            return string.Equals(fileExtension?.TrimStart('.'), "ofd", StringComparison.OrdinalIgnoreCase);
        }

        public string ReadText(string filePath)
        {
            try
            {
                // The archive is disposed before returning, so every entry stream opened during
                // extraction must be finished by then.
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    return ExtractText(archive);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here and the caller gets null, including a missing OFD.xml,
                // an oversized part, a prohibited DTD or malformed XML.
                _logError?.Invoke(filePath, "OFD file could not be read: " + ex.Message);
                return null;
            }
        }

        internal static string ExtractText(ZipArchive package)
        {
            // Directory entries (empty Name) are skipped, and when several entries normalize to
            // the same path ignoring case, the first in archive order wins. Keys use the same
            // normalization as the lookups in LoadXml, so "Doc_0\Pages/./Page_0" and
            // "doc_0/Pages/Page_0" find the same entry.
            var entries = package.Entries
                .Where(entry => !string.IsNullOrEmpty(entry.Name))
                .GroupBy(entry => NormalizePath(entry.FullName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            var ofd = LoadXml(entries, "OFD.xml");
            if (ofd == null)
                throw new InvalidDataException("OFD.xml is missing.");

            var sb = new StringBuilder();
            // DocRoot elements are found at any depth and resolved from the package root, because
            // the folder passed is empty.
            foreach (var docRoot in ofd.Descendants().Where(e => e.Name.LocalName == "DocRoot"))
            {
                var documentPath = ResolvePath(string.Empty, docRoot.Value);
                AppendDocument(entries, documentPath, sb);
            }
            // Trim removes the blank-line separator left after the final page.
            return sb.ToString().Trim();
        }

        private static void AppendDocument(Dictionary<string, ZipArchiveEntry> entries, string documentPath, StringBuilder text)
        {
            // A document root that is absent from the archive is skipped without error.
            var document = LoadXml(entries, documentPath);
            if (document == null)
                return;

            // Page and template locations are relative to the document file's folder; for example,
            // "Doc_0/Document.xml" gives "Doc_0".
            var folder = GetFolder(documentPath);
            // Maps a TemplatePage ID to its resolved path. A later duplicate ID overwrites an
            // earlier one, and pages lacking either attribute are ignored.
            var templates = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var templatePage in document.Descendants().Where(e => e.Name.LocalName == "TemplatePage"))
            {
                var id = (string)templatePage.Attribute("ID");
                var baseLoc = (string)templatePage.Attribute("BaseLoc");
                if (id != null && baseLoc != null)
                    templates[id] = ResolvePath(folder, baseLoc);
            }

            // Only the first Pages element is used, and only its direct Page children.
            var pages = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Pages");
            if (pages == null)
                return;

            foreach (var page in pages.Elements().Where(e => e.Name.LocalName == "Page"))
            {
                var pageLoc = (string)page.Attribute("BaseLoc");
                if (string.IsNullOrEmpty(pageLoc))
                    continue;

                var pagePath = ResolvePath(folder, pageLoc);
                // BaseLoc may name the page XML itself or a folder. When the direct lookup misses,
                // "Content.xml" under that path is tried.
                var content = LoadXml(entries, pagePath) ?? LoadXml(entries, pagePath + "/Content.xml");
                if (content == null)
                    continue;

                var runs = new List<TextRun>();
                // Template runs are collected before the page's own runs. LayoutRuns sorts all of
                // them together by position, so a template run stays ahead of a page run only when
                // both have the same Y and X.
                foreach (var template in content.Root.Elements().Where(e => e.Name.LocalName == "Template"))
                {
                    var templateId = (string)template.Attribute("TemplateID");
                    string templatePath;
                    if (templateId != null && templates.TryGetValue(templateId, out templatePath))
                    {
                        var templateContent = LoadXml(entries, templatePath);
                        if (templateContent != null)
                            CollectRuns(templateContent.Root, runs);
                    }
                }

                CollectRuns(content.Root, runs);
                var pageText = LayoutRuns(runs);
                // A page with no visible text adds nothing, not even a separator.
                if (pageText.Length > 0)
                    text.Append(pageText).Append("\n\n");
            }
        }

        /// <summary>
        /// Each run's position is absolute: the first two numbers of the TextObject Boundary plus
        /// the TextCode offset.
        /// </summary>
        private static void CollectRuns(XElement root, List<TextRun> runs)
        {
            if (root == null)
                return;

            foreach (var textObject in root.Descendants().Where(e => e.Name.LocalName == "TextObject"))
            {
                var boundary = ParseNumbers((string)textObject.Attribute("Boundary"));
                var left = boundary.Length > 0 ? boundary[0] : 0d;
                var top = boundary.Length > 1 ? boundary[1] : 0d;
                // Font size falls back to 3.5 when Size is missing, unparsable, zero or negative;
                // it drives width estimates and line grouping.
                var size = ParseDouble((string)textObject.Attribute("Size"), 3.5);
                if (size <= 0d)
                    size = 3.5;

                // X and Y carry over between TextCode elements, so a code that lacks X or Y reuses
                // the previous value, starting from 0.
                var x = 0d;
                var y = 0d;
                foreach (var textCode in textObject.Elements().Where(e => e.Name.LocalName == "TextCode"))
                {
                    var value = textCode.Value;
                    x = ParseDouble((string)textCode.Attribute("X"), x);
                    y = ParseDouble((string)textCode.Attribute("Y"), y);
                    // A whitespace-only code still updates the carried position above but produces
                    // no run.
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    var deltas = ExpandDeltas((string)textCode.Attribute("DeltaX"));
                    // Width is the sum of the DeltaX advances for all but the last character, plus
                    // an estimated width for the last; without DeltaX, every character is
                    // estimated. Example: "abcd" at size 3.5 with DeltaX "g 3 2" expands to 2, 2,
                    // 2, giving 6 + 1.75 = 7.75; without DeltaX it is 4 × 1.75 = 7.
                    var width = deltas.Length > 0
                        ? deltas.Take(value.Length - 1).Sum() + CharacterWidth(value[value.Length - 1], size)
                        : value.Sum(c => CharacterWidth(c, size));

                    runs.Add(new TextRun
                    {
                        X = left + x,
                        Y = top + y,
                        Right = left + x + width,
                        Size = size,
                        Text = value
                    });
                }
            }
        }

        private static double CharacterWidth(char c, double size)
        {
            // Characters below the CJK ranges are treated as half-width.
            if (c < '\u2E80')
                return size * 0.5;
            return size;
        }

        /// <summary>
        /// Runs are sorted by Y, then by X. A run joins the current line when its Y is within half
        /// the larger font size of that line's first run; for example, two size-3.5 runs at Y 10
        /// and 11.5 differ by 1.5, which is no more than 1.75, so they share a line.
        /// </summary>
        private static string LayoutRuns(List<TextRun> runs)
        {
            if (runs.Count == 0)
                return string.Empty;

            var lines = new List<List<TextRun>>();
            foreach (var run in runs.OrderBy(r => r.Y).ThenBy(r => r.X))
            {
                var lastLine = lines.Count > 0 ? lines[lines.Count - 1] : null;
                if (lastLine != null && Math.Abs(run.Y - lastLine[0].Y) <= Math.Max(run.Size, lastLine[0].Size) * 0.5)
                    lastLine.Add(run);
                else
                    lines.Add(new List<TextRun> { run });
            }

            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                TextRun previous = null;
                foreach (var run in line.OrderBy(r => r.X))
                {
                    // A space is inserted when the gap from the previous run's estimated right
                    // edge exceeds 0.3 of the smaller size, for example more than 1.05 for two
                    // size-3.5 runs. Touching or overlapping runs are joined directly.
                    if (previous != null && run.X - previous.Right > Math.Min(run.Size, previous.Size) * 0.3)
                        sb.Append(' ');
                    sb.Append(run.Text);
                    previous = run;
                }
                sb.Append('\n');
            }
            // TrimEnd removes the final newline so the caller controls page separators.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Expands a DeltaX list in which "g count delta" stands for count copies of delta; other
        /// tokens are parsed singly, and unparsable ones become 0. Example: "1 g 2 3.5 4" gives 1,
        /// 3.5, 3.5, 4. Copies stop being added once the list holds 100,000 values.
        /// </summary>
        private static double[] ExpandDeltas(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<double>();

            var result = new List<double>();
            var parts = value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                int count;
                // A "g" without two following tokens, or with a non-integer count, falls to the
                // else branch and is read as 0.
                if (parts[i] == "g" && i + 2 < parts.Length
                    && int.TryParse(parts[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    var delta = ParseDouble(parts[i + 2], 0d);
                    for (var j = 0; j < count && result.Count < 100000; j++)
                        result.Add(delta);
                    i += 2;
                }
                else
                {
                    result.Add(ParseDouble(parts[i], 0d));
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Unparsable tokens become 0 rather than being dropped, so "10 x 20" yields 10, 0, 20 and
        /// the remaining positions keep their index.
        /// </summary>
        private static double[] ParseNumbers(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<double>();

            return value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => ParseDouble(part, 0d))
                        .ToArray();
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator regardless of the machine's locale.
        /// </summary>
        private static double ParseDouble(string value, double fallback)
        {
            double result;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return fallback;
            return result;
        }

        /// <summary>
        /// Returns null when the path is empty or no entry matches, which lets callers treat
        /// missing parts as optional.
        /// </summary>
        private static XDocument LoadXml(Dictionary<string, ZipArchiveEntry> entries, string path)
        {
            ZipArchiveEntry entry;
            if (string.IsNullOrEmpty(path) || !entries.TryGetValue(NormalizePath(path), out entry))
                return null;

            // Length is the uncompressed size the archive reports for the entry.
            if (entry.Length > MaxEntryBytes)
                throw new InvalidDataException("An OFD part is too large: " + entry.FullName);

            // A DTD causes an exception, and no external resources are resolved.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// A leading "/" makes the location relative to the package root; otherwise it is appended
        /// to folder, with backslashes turned into slashes. Example: folder "Doc_0" and location
        /// "Pages/Page_0/Content.xml" give "Doc_0/Pages/Page_0/Content.xml".
        /// </summary>
        private static string ResolvePath(string folder, string location)
        {
            location = (location ?? string.Empty).Trim().Replace('\\', '/');
            if (location.StartsWith("/", StringComparison.Ordinal))
                return NormalizePath(location);

            return NormalizePath(string.IsNullOrEmpty(folder) ? location : folder + "/" + location);
        }

        /// <summary>
        /// Returns empty when the path has no slash or only a leading one.
        /// </summary>
        private static string GetFolder(string path)
        {
            var index = path.LastIndexOf('/');
            if (index <= 0)
                return string.Empty;
            return path.Substring(0, index);
        }

        /// <summary>
        /// Drops empty and "." segments and lets ".." remove the previous segment; a ".." at the
        /// top is discarded, so "a/../../b" gives "b". The result has no leading or trailing slash.
        /// </summary>
        private static string NormalizePath(string path)
        {
            var segments = new List<string>();
            foreach (var segment in path.Replace('\\', '/').Split('/'))
            {
                if (segment.Length == 0 || segment == ".")
                    continue;

                if (segment == "..")
                {
                    if (segments.Count > 0)
                        segments.RemoveAt(segments.Count - 1);
                }
                else
                {
                    segments.Add(segment);
                }
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// One positioned piece of text; Right is the estimated end X used when deciding whether to
        /// insert a space.
        /// </summary>
        private sealed class TextRun
        {
            public double X;
            public double Y;
            public double Right;
            public double Size;
            public string Text;
        }
    }
}
