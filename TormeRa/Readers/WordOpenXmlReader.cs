/*
 * Opens a Word OpenXml package read-only and passes the body, each header and footer, and the
 * footnotes and endnotes roots to AppendParagraphs, which adds one line per non-blank paragraph to
 * a shared StringBuilder. A package without a main part or body gives an empty string; an
 * exception is logged and gives null.
 */
using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads Word OpenXml documents (.docx, .docm): the paragraphs of the body, tables included,
    /// then those of the headers, footers, footnotes and endnotes.
    /// </summary>
    public class WordOpenXmlReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        public WordOpenXmlReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension == "docx" || fileExtension == "docm";
        }

        public string ReadText(string filePath)
        {
            try
            {
                using (var document = WordprocessingDocument.Open(filePath, false))
                {
                    var main = document.MainDocumentPart;
                    if (main?.Document?.Body == null)
                    {
                        return string.Empty;
                    }

                    var text = new StringBuilder();
                    AppendParagraphs(text, main.Document.Body);
                    foreach (var header in main.HeaderParts) AppendParagraphs(text, header.Header);
                    foreach (var footer in main.FooterParts) AppendParagraphs(text, footer.Footer);
                    // These parts may be absent; AppendParagraphs returns at once for a null root.
                    AppendParagraphs(text, main.FootnotesPart?.Footnotes);
                    AppendParagraphs(text, main.EndnotesPart?.Endnotes);
                    return text.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        private static void AppendParagraphs(StringBuilder text, DocumentFormat.OpenXml.OpenXmlElement root)
        {
            if (root == null)
            {
                return;
            }

            // Descendants reaches paragraphs inside tables too, so table cells come out one per
            // line.
            foreach (var paragraph in root.Descendants<Paragraph>())
            {
                // Text elements give their text, tabs a tab, breaks and carriage returns a
                // newline, anything else nothing: the runs "Hello", tab, "world" give
                // "Hello\tworld".
                var line = string.Concat(paragraph.Descendants().Select(e =>
                    e is Text t ? t.Text : e is TabChar ? "\t" : e is Break || e is CarriageReturn ? "\n" : string.Empty));
                // A paragraph of only whitespace or breaks adds no line.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    text.AppendLine(line);
                }
            }
        }
    }
}
