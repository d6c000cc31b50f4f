/*
 * Extracts text from OpenDocument text and spreadsheet files by reading the content.xml part of
 * the ZIP package. Text documents yield one line per non-blank paragraph or heading, in document
 * order. Spreadsheets yield each sheet's name, then one tab-separated line per row that has text,
 * with a blank line after each sheet. Both paths share GetTextFromElement, which flattens inline
 * markup and turns tab, space-run and line-break elements into characters. Elements are matched
 * mostly by local name, so namespace prefixes don't matter, and errors are logged through the
 * callback and produce null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TormeRa.Readers
{
    public class OpenDocumentReader : IFileReader
    {
        private readonly Action<string, string> _logError;
        /// <summary>
        /// Extensions are stored without a dot, so CanRead matches "odt" or "ods" given without
        /// one, ignoring case.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "odt", "ods" };

        public OpenDocumentReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return SupportedExtensions.Contains(fileExtension);
        }

        public string ReadText(string filePath)
        {
            // Dispatch uses the path's own extension, so a file whose extension is not odt or ods
            // returns null without being opened.
            var ext = Path.GetExtension(filePath).TrimStart('.').ToLower();
            try
            {
                switch (ext)
                {
                    case "odt": return ExtractTextFromOdt(filePath);
                    case "ods": return ExtractTextFromOds(filePath);
                    default: return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing content.xml or malformed XML, is logged with
                // the path and turned into null.
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        private static XDocument LoadContent(Stream stream)
        {
            // DTDs are skipped rather than rejected, no external resources are resolved, and
            // whitespace-only text nodes are dropped at load time.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
            using (var reader = XmlReader.Create(stream, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private string ExtractTextFromOdt(string filePath)
        {
            var sb = new StringBuilder();
            using (var archive = ZipFile.OpenRead(filePath))
            {
                var entry = archive.GetEntry("content.xml");
                if (entry == null) throw new Exception("content.xml not found in ODT file");

                using (var stream = entry.Open())
                {
                    var xdoc = LoadContent(stream);
                    
                    // ODF uses various namespaces, but we can often just match LocalNames for basic text
                    // Paragraphs and headings: <text:p> and <text:h>. Table cells hold their text in
                    // <text:p> too, so they are read here, once, in document order.
                    var paragraphs = xdoc.Descendants().Where(e => e.Name.LocalName == "p" || e.Name.LocalName == "h");

                    foreach (var p in paragraphs)
                    {
                        string paraText = GetTextFromElement(p);
                        if (!string.IsNullOrWhiteSpace(paraText))
                        {
                            sb.AppendLine(paraText);
                        }
                    }
                }
            }
            // Trim removes the final line break.
            return sb.ToString().Trim();
        }

        private string ExtractTextFromOds(string filePath)
        {
            var sb = new StringBuilder();
            using (var archive = ZipFile.OpenRead(filePath))
            {
                var entry = archive.GetEntry("content.xml");
                if (entry == null) throw new Exception("content.xml not found in ODS file");

                using (var stream = entry.Open())
                {
                    var xdoc = LoadContent(stream);
                    
                    // Namespaces
                    XNamespace table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

                    // Table (Sheet): <table:table table:name="Sheet1"> -> <table:table-row> -> <table:table-cell>
                    var tables = xdoc.Descendants().Where(e => e.Name.LocalName == "table" && e.Name.Namespace.NamespaceName.Contains("table"));

                    // Any element named table in a namespace whose name contains "table" is
                    // treated as a sheet.
                    foreach (var tbl in tables)
                    {
                        // The name attribute must be in the table namespace; a table without it
                        // gets no heading line.
                        var sheetName = tbl.Attribute(XName.Get("name", table.NamespaceName))?.Value;
                        if (!string.IsNullOrEmpty(sheetName))
                        {
                            sb.AppendLine(sheetName);
                        }

                        // Descendants also reach rows nested inside row groups and header-row
                        // containers.
                        var rows = tbl.Descendants().Where(e => e.Name.LocalName == "table-row");
                        foreach (var row in rows)
                        {
                            var rowTexts = new List<string>();
                            // Only direct table-cell children are read; covered cells inside
                            // merged ranges have a different local name and are skipped.
                            var cells = row.Elements().Where(e => e.Name.LocalName == "table-cell");
                            foreach (var cell in cells)
                            {
                                var repeatedAttr = cell.Attribute(XName.Get("number-columns-repeated", table.NamespaceName));
                                int repeat = 1;
                                if (repeatedAttr != null)
                                {
                                    int.TryParse(repeatedAttr.Value, out repeat);
                                    if (repeat > 100) repeat = 1; // Treat more than 100 repeats as a single cell, a safety margin against massive trailing cells
                                }

                                // The cell text is computed once and copied for each repeat; for
                                // example, a cell "x" repeated 3 times adds "x", "x", "x".
                                string cellText = GetOdsCellText(cell);
                                for (int i = 0; i < repeat; i++)
                                {
                                    rowTexts.Add(cellText);
                                }
                            }

                            // Trim trailing empty cells resulting from number-columns-repeated
                            while (rowTexts.Count > 0 && string.IsNullOrEmpty(rowTexts[rowTexts.Count - 1]))
                            {
                                rowTexts.RemoveAt(rowTexts.Count - 1);
                            }

                            // A row whose cells are all empty adds no line, while empty cells
                            // between filled ones stay as empty tab-separated fields.
                            if (rowTexts.Any(v => !string.IsNullOrEmpty(v)))
                            {
                                sb.AppendLine(string.Join("\t", rowTexts));
                            }
                        }
                        // The blank line after each sheet separates sheets in the output.
                        sb.AppendLine();
                    }
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Several paragraphs in one cell are joined with single spaces.
        /// </summary>
        private string GetOdsCellText(XElement cell)
        {
            var sb = new StringBuilder();
            foreach (var p in cell.Descendants().Where(e => e.Name.LocalName == "p"))
            {
                string pText = GetTextFromElement(p);
                if (!string.IsNullOrEmpty(pText))
                {
                    if (sb.Length > 0) sb.Append(" ");
                    sb.Append(pText);
                }
            }

            if (sb.Length == 0)
            {
                // Try to find value attribute if text is empty (usually for numbers)
                var valAttr = cell.Attributes().FirstOrDefault(a => a.Name.LocalName == "value");
                // Attributes are matched by local name in any namespace and tried in the order
                // value, date-value, string-value; the first one present is returned as it stands.
                if (valAttr != null) return valAttr.Value;
                
                var dateAttr = cell.Attributes().FirstOrDefault(a => a.Name.LocalName == "date-value");
                if (dateAttr != null) return dateAttr.Value;

                var strVal = cell.Attributes().FirstOrDefault(a => a.Name.LocalName == "string-value");
                if (strVal != null) return strVal.Value;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Walks child nodes in order. Text is copied, tab becomes a tab character, line-break
        /// becomes a newline, s becomes c spaces (1 when c is absent, at most 100), and any other
        /// element, such as a span, is flattened recursively.
        /// </summary>
        private string GetTextFromElement(XElement element)
        {
            var sb = new StringBuilder();
            foreach (var node in element.Nodes())
            {
                if (node is XText textNode)
                {
                    sb.Append(textNode.Value);
                }
                else if (node is XElement childElem)
                {
                    string name = childElem.Name.LocalName;
                    if (name == "tab") sb.Append("\t");
                    else if (name == "s") 
                    {
                        // The c attribute is looked up only in the ODF text namespace.
                        var countAttr = childElem.Attribute(XName.Get("c", "urn:oasis:names:tc:opendocument:xmlns:text:1.0"));
                        int count = 1;
                        if (countAttr != null) int.TryParse(countAttr.Value, out count);
                        if (count > 100) count = 100; // Runs of spaces are capped, as repeated cells are
                        sb.Append(new string(' ', count));
                    }
                    else if (name == "line-break") sb.Append("\n");
                    else sb.Append(GetTextFromElement(childElem));
                }
            }
            return sb.ToString();
        }
    }
}
