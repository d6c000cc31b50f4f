/*
 * Pulls readable text out of XMind mind maps by opening the file as a ZIP archive. It reads the
 * root-level content.json when present and otherwise falls back to content.xml. Each sheet's
 * title, topic tree, labels, plain notes, relationships and boundaries becomes one line per value,
 * indented with one tab per tree level, with a blank line between sheets. The JSON and XML paths
 * walk the same structure and share AppendLine and JoinNonEmpty, so both produce the same layout.
 * Oversized entries, overly deep trees and any read failure are handled by the caps and the catch
 * in ReadText, which logs the error and returns null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads topic titles from both XMind content formats: the ZIP-of-JSON
    /// format used since XMind 2020 and the legacy ZIP-of-XML format.
    /// </summary>
    public class XmindReader : IFileReader
    {
        /// <summary>
        /// 64 MiB, that is 67,108,864 bytes, compared with the entry's uncompressed length before
        /// anything is read.
        /// </summary>
        private const long MaxContentBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Topics at depth 0 through 200 are written. A topic at depth 201 is skipped together with
        /// its whole subtree.
        /// </summary>
        private const int MaxDepth = 200;

        private readonly Action<string, string> _logError;

        public XmindReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            // A null extension becomes null through ?. and compares unequal, so null returns false
            // rather than throwing.
            return string.Equals(fileExtension?.TrimStart('.'), "xmind", StringComparison.OrdinalIgnoreCase);
        }

        public string ReadText(string filePath)
        {
            try
            {
                // The archive stays open only while ExtractText runs. An InvalidDataException from
                // a missing entry or the size cap lands in the catch below, like ZIP or parse
                // errors.
                using (var package = ZipFile.OpenRead(filePath))
                    return ExtractText(package);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "XMind file could not be read: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// JSON wins when both entries exist. The result is trimmed, so a map with no text returns
        /// an empty string rather than null.
        /// </summary>
        internal static string ExtractText(ZipArchive package)
        {
            // Modern XMind files may also carry an XML export of the scene
            // graph; the JSON file is the format used by the application.
            var json = FindEntry(package, "content.json");
            if (json != null)
                return ReadJsonContent(ReadEntry(json)).Trim();

            var xml = FindEntry(package, "content.xml");
            if (xml != null)
                return ReadXmlContent(xml).Trim();

            throw new InvalidDataException("The XMind file has no content.");
        }

        private static ZipArchiveEntry FindEntry(ZipArchive package, string name)
        {
            // FullName includes folders, so "sub/content.json" never matches; only the archive
            // root counts. With duplicate names, the first entry wins.
            return package.Entries.FirstOrDefault(
                entry => string.Equals(entry.FullName.TrimStart('/'), name, StringComparison.OrdinalIgnoreCase));
        }

        private static string ReadEntry(ZipArchiveEntry entry)
        {
            // Checked against the declared uncompressed size, so an oversized entry is rejected
            // before it is decompressed.
            if (entry.Length > MaxContentBytes)
                throw new InvalidDataException("The XMind content is too large.");

            using (var stream = entry.Open())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static string ReadJsonContent(string json)
        {
            var document = JToken.Parse(json);
            // Three shapes are accepted: a top-level array of sheets, an object with a "sheets"
            // array, or a single sheet object wrapped into a one-element array.
            var sheets = document as JArray ?? document["sheets"] as JArray ?? new JArray(document);

            var text = new StringBuilder();
            foreach (var sheet in sheets)
            {
                // Casting a missing token to string yields null, which AppendLine ignores.
                AppendLine(text, 0, (string)sheet["title"]);
                if (sheet["rootTopic"] is JObject root)
                    AppendJsonTopic(text, root, 0);
                // Sheet-level relationship titles are written at depth 0 after the whole topic
                // tree.
                AppendJsonTitles(text, sheet["relationships"]);
                text.Append('\n');
            }

            return text.ToString();
        }

        private static void AppendJsonTopic(StringBuilder text, JObject topic, int depth)
        {
            if (depth > MaxDepth)
                return;

            var title = (string)topic["title"];
            // For example, title "Plan" with labels ["a","b"] becomes "Plan [a, b]"; with no title
            // it becomes just "[a, b]".
            if (topic["labels"] is JArray labels && labels.Count > 0)
                title = JoinNonEmpty(title, "[" + string.Join(", ", labels.Select(l => (string)l)) + "]");
            AppendLine(text, depth, title);
            // Notes sit one level below their topic. The null-conditional chain skips topics
            // without notes or without plain notes.
            AppendLine(text, depth + 1, (string)topic["notes"]?["plain"]?["content"]);

            if (topic["children"] is JObject children)
            {
                // Each property of "children" is a group of topic arrays, visited in document
                // order. Values that are not arrays, and array items that are not objects, are
                // skipped.
                foreach (var group in children.Properties())
                {
                    if (group.Value is JArray topics)
                        foreach (var child in topics.OfType<JObject>())
                            AppendJsonTopic(text, child, depth + 1);
                }
            }
            // Boundary titles come after all child subtrees, at the children's depth.
            AppendJsonTitles(text, topic["boundaries"], depth + 1);
        }

        private static void AppendJsonTitles(StringBuilder text, JToken items, int depth = 0)
        {
            // Anything other than an array, including a missing token, contributes nothing.
            if (!(items is JArray array))
                return;
            foreach (var item in array)
                AppendLine(text, depth, (string)item["title"]);
        }

        private static string ReadXmlContent(ZipArchiveEntry entry)
        {
            if (entry.Length > MaxContentBytes)
                throw new InvalidDataException("The XMind content is too large.");

            // With DTDs prohibited, a content.xml carrying a DTD throws an XmlException, which
            // ReadText logs. The null resolver means no external resource is fetched.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            XDocument document;
            using (var stream = entry.Open())
            using (var reader = XmlReader.Create(stream, settings))
                document = XDocument.Load(reader);

            var text = new StringBuilder();
            // Elements are matched by local name only, so any XML namespace prefix is accepted.
            foreach (var sheet in document.Root.Elements().Where(e => e.Name.LocalName == "sheet"))
            {
                AppendLine(text, 0, Child(sheet, "title")?.Value);
                var topic = Child(sheet, "topic");
                if (topic != null)
                    AppendXmlTopic(text, topic, 0);
                var relationships = Child(sheet, "relationships");
                if (relationships != null)
                    foreach (var item in relationships.Elements())
                        AppendLine(text, 0, Child(item, "title")?.Value);
                text.Append('\n');
            }

            return text.ToString();
        }

        private static void AppendXmlTopic(StringBuilder text, XElement topic, int depth)
        {
            if (depth > MaxDepth)
                return;

            var title = Child(topic, "title")?.Value;
            var labels = Child(topic, "labels");
            if (labels != null && labels.Elements().Any())
                title = JoinNonEmpty(title, "[" + string.Join(", ", labels.Elements().Select(l => l.Value)) + "]");
            AppendLine(text, depth, title);
            // Nesting Child calls is valid because Child returns null for a null element.
            AppendLine(text, depth + 1, Child(Child(topic, "notes"), "plain")?.Value);

            var children = Child(topic, "children");
            if (children != null)
            {
                // The XML nesting is children, then topics groups, then topic elements. Children
                // of any other name are ignored.
                foreach (var group in children.Elements().Where(e => e.Name.LocalName == "topics"))
                    foreach (var child in group.Elements().Where(e => e.Name.LocalName == "topic"))
                        AppendXmlTopic(text, child, depth + 1);
            }

            var boundaries = Child(topic, "boundaries");
            if (boundaries != null)
                foreach (var item in boundaries.Elements())
                    AppendLine(text, depth + 1, Child(item, "title")?.Value);
        }

        /// <summary>
        /// Returns the first direct child with that local name in any namespace, or null. A null
        /// input gives null, which lets calls be chained.
        /// </summary>
        private static XElement Child(XElement element, string localName)
        {
            if (element == null)
                return null;
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        private static string JoinNonEmpty(string first, string second)
        {
            return string.IsNullOrWhiteSpace(first) ? second : first + " " + second;
        }

        /// <summary>
        /// Line endings are normalized and each line is trimmed, with blank lines dropped and depth
        /// tabs prefixed. For example, depth 2 and "a\r\n\r\n b " append "\t\ta\n\t\tb\n".
        /// </summary>
        private static void AppendLine(StringBuilder text, int depth, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;
            var indent = new string('\t', depth);
            foreach (var line in value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                if (!string.IsNullOrWhiteSpace(line))
                    text.Append(indent).Append(line.Trim()).Append('\n');
        }
    }
}
