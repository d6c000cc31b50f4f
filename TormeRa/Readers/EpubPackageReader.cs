/*
 * Extracts readable text from an EPUB by opening it as a zip archive and following
 * META-INF/container.xml to the package document. ReadText drives the steps: GetPackagePath finds
 * the package, BuildManifest maps item ids to resolved zip paths, and GetOrderedContentPaths
 * orders the HTML items by the spine. Each chapter is then stripped of markup and whitespace.
 * Package metadata is written before the chapters. Any exception is logged through the optional
 * callback and yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TormeRa.Readers
{
    public class EpubPackageReader : IFileReader
    {
        /// <summary>
        /// Removes whole script and style blocks including their bodies. The \1 backreference
        /// requires the closing tag to match the opening name, and Singleline lets a body span
        /// lines.
        /// </summary>
        private static readonly Regex ScriptStyleRegex = new Regex(
            "<(script|style)[^>]*>.*?</\\1>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex HtmlTagRegex = new Regex(
            "<[^>]+>",
            RegexOptions.Compiled);

        private static readonly Regex WhitespaceRegex = new Regex(
            "\\s+",
            RegexOptions.Compiled);

        private readonly Action<string, string> _logError;

        public EpubPackageReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension.Equals("epub", StringComparison.OrdinalIgnoreCase);
        }

        public string ReadText(string filePath)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(filePath))
                {
                    var packagePath = GetPackagePath(archive);
                    if (string.IsNullOrWhiteSpace(packagePath))
                    {
                        throw new InvalidDataException("EPUB package path was not found.");
                    }

                    var packageEntry = archive.GetEntry(packagePath);
                    if (packageEntry == null)
                    {
                        throw new InvalidDataException("EPUB package file was not found.");
                    }

                    XDocument packageDocument;
                    using (var packageStream = packageEntry.Open())
                    {
                        packageDocument = XDocument.Load(packageStream);
                    }

                    // Manifest hrefs are relative to the package file's folder. For example,
                    // package "OEBPS/content.opf" gives base "OEBPS", so "text/ch1.xhtml" resolves
                    // to "OEBPS/text/ch1.xhtml".
                    var basePath = GetDirectoryName(packagePath);
                    var manifest = BuildManifest(packageDocument, basePath);
                    var orderedPaths = GetOrderedContentPaths(packageDocument, manifest);

                    var sb = new StringBuilder();
                    AppendMetadata(packageDocument, sb);

                    foreach (var contentPath in orderedPaths)
                    {
                        // Output stops growing once the builder holds 20 * 1024 * 1024 =
                        // 20,971,520 characters. The check runs before each chapter, so the
                        // chapter that crosses the limit is still appended whole and the result
                        // can exceed it.
                        if (sb.Length >= 20 * 1024 * 1024)
                        {
                            break;
                        }

                        var entry = archive.GetEntry(contentPath);
                        // A spine entry that points at a file absent from the archive is skipped
                        // rather than failing the whole book.
                        if (entry == null)
                        {
                            continue;
                        }

                        string html;
                        using (var stream = entry.Open())
                        using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                        {
                            html = reader.ReadToEnd();
                        }

                        // Whitespace is collapsed after markup removal, so the spaces left by
                        // removed tags fold into single spaces.
                        var plain = NormalizeText(StripHtml(html));
                        if (!string.IsNullOrWhiteSpace(plain))
                        {
                            sb.AppendLine(plain);
                            sb.AppendLine();
                        }
                    }

                    // Trim removes the blank line after the last chapter; the result is null only
                    // if neither metadata nor chapter text was found.
                    return sb.Length > 0 ? sb.ToString().Trim() : null;
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the full-path attribute of the first rootfile element, matching by local name so
        /// the container namespace does not matter. Returns null when the container entry, the
        /// element or the attribute is missing.
        /// </summary>
        private static string GetPackagePath(ZipArchive archive)
        {
            var containerEntry = archive.GetEntry("META-INF/container.xml");
            if (containerEntry == null)
            {
                return null;
            }

            using (var stream = containerEntry.Open())
            {
                var container = XDocument.Load(stream);
                return container
                    .Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "rootfile")
                    ?.Attributes()
                    .FirstOrDefault(a => a.Name.LocalName == "full-path")
                    ?.Value;
            }
        }

        private sealed class ManifestItem
        {
            public ManifestItem(string path, string mediaType)
            {
                Path = path;
                MediaType = mediaType;
            }

            public string Path { get; }
            public string MediaType { get; }
        }

        /// <summary>
        /// Ids are compared ignoring case, and a repeated id overwrites the earlier item. Items
        /// without an id or href are skipped, while a missing media-type is kept as null and left
        /// to the extension check in IsTextContent.
        /// </summary>
        private static Dictionary<string, ManifestItem> BuildManifest(XDocument packageDocument, string basePath)
        {
            var manifest = new Dictionary<string, ManifestItem>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in packageDocument.Descendants().Where(e => e.Name.LocalName == "item"))
            {
                var id = item.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
                var href = item.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
                var mediaType = item.Attributes().FirstOrDefault(a => a.Name.LocalName == "media-type")?.Value;

                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(href))
                {
                    continue;
                }

                // Hrefs are URL-encoded in the package, so for example "ch%201.xhtml" must become
                // "ch 1.xhtml" before the zip lookup. A '+' stays a '+' ("c++.xhtml").
                var decodedHref = Uri.UnescapeDataString(href);
                var path = CombineZipPath(basePath, decodedHref);
                manifest[id] = new ManifestItem(path, mediaType);
            }

            return manifest;
        }

        /// <summary>
        /// Follows spine itemref order, keeping only ids present in the manifest that IsTextContent
        /// accepts, so a chapter referenced twice is read twice. Only when the spine yields nothing
        /// are all text items in the manifest used instead, with duplicate paths removed ignoring
        /// case.
        /// </summary>
        private static IEnumerable<string> GetOrderedContentPaths(
            XDocument packageDocument,
            Dictionary<string, ManifestItem> manifest)
        {
            var ordered = new List<string>();

            foreach (var itemRef in packageDocument.Descendants().Where(e => e.Name.LocalName == "itemref"))
            {
                var idRef = itemRef.Attributes().FirstOrDefault(a => a.Name.LocalName == "idref")?.Value;
                if (string.IsNullOrWhiteSpace(idRef) || !manifest.TryGetValue(idRef, out var item))
                {
                    continue;
                }

                if (IsTextContent(item))
                {
                    ordered.Add(item.Path);
                }
            }

            if (ordered.Count > 0)
            {
                return ordered;
            }

            return manifest.Values
                .Where(IsTextContent)
                .Select(x => x.Path)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsTextContent(ManifestItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Any media type containing "html", such as "application/xhtml+xml" or "text/html",
            // qualifies. Otherwise the resolved path's extension decides, so an item with no media
            // type but a path ending in ".htm" still counts.
            if (!string.IsNullOrWhiteSpace(item.MediaType) &&
                (item.MediaType.IndexOf("xhtml", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 item.MediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            var ext = Path.GetExtension(item.Path);
            return ext.Equals(".xhtml", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".html", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".htm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one "name: value" line for each title, creator, subject or description child of
        /// any metadata element, matching by local name so the dc prefix is irrelevant. The builder
        /// is empty when this runs, so a length above zero means metadata was written, and a blank
        /// separating line is added.
        /// </summary>
        private static void AppendMetadata(XDocument packageDocument, StringBuilder sb)
        {
            foreach (var metadata in packageDocument.Descendants().Where(e => e.Name.LocalName == "metadata"))
            {
                foreach (var node in metadata.Elements())
                {
                    var localName = node.Name.LocalName;
                    if (localName != "title" && localName != "creator" && localName != "subject" && localName != "description")
                    {
                        continue;
                    }

                    var value = NormalizeText(node.Value);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        sb.Append(localName).Append(": ").AppendLine(value);
                    }
                }
            }

            if (sb.Length > 0)
            {
                sb.AppendLine();
            }
        }

        private static string StripHtml(string html)
        {
            // Tags are replaced with a space rather than removed, so "a<br>b" becomes "a b"
            // instead of "ab". Entities are decoded last, so "&lt;p&gt;" survives as the literal
            // text "<p>".
            var withoutScript = ScriptStyleRegex.Replace(html ?? string.Empty, " ");
            var withoutTags = HtmlTagRegex.Replace(withoutScript, " ");
            return WebUtility.HtmlDecode(withoutTags);
        }

        private static string NormalizeText(string text)
        {
            return WhitespaceRegex.Replace(text ?? string.Empty, " ").Trim();
        }

        /// <summary>
        /// Backslashes become slashes, empty and "." segments drop out, and ".." removes the
        /// previous segment. For example, base "OEBPS/text" with "../images/a.xhtml" gives
        /// "OEBPS/images/a.xhtml". A ".." with nothing before it is ignored, so "../x" with an
        /// empty base gives "x".
        /// </summary>
        private static string CombineZipPath(string basePath, string relativePath)
        {
            var combined = string.IsNullOrWhiteSpace(basePath)
                ? relativePath
                : basePath.TrimEnd('/') + "/" + relativePath.TrimStart('/');

            var parts = new List<string>();
            foreach (var part in combined.Replace('\\', '/').Split('/'))
            {
                if (string.IsNullOrWhiteSpace(part) || part == ".")
                {
                    continue;
                }

                if (part == "..")
                {
                    if (parts.Count > 0)
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }

                    continue;
                }

                parts.Add(part);
            }

            return string.Join("/", parts);
        }

        private static string GetDirectoryName(string zipPath)
        {
            var normalized = zipPath.Replace('\\', '/');
            var idx = normalized.LastIndexOf('/');
            // No slash gives an empty base. The index taken from the normalised copy is valid for
            // zipPath because Replace keeps the length.
            return idx < 0 ? string.Empty : zipPath.Substring(0, idx);
        }
    }
}
