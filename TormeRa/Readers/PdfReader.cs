using System;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads the text of PDF documents with PdfPig, page by page. CajReader hands it the PDF
    /// bytes it rebuilt or decrypted from CNKI files.
    /// </summary>
    public class PdfReader : IFileReader
    {
        private readonly Action<string, string> _logError;
        private readonly int _maxPages;

        /// <param name="maxPages">Pages to read at most; 0 reads every page.</param>
        public PdfReader(Action<string, string> logError, int maxPages = 0)
        {
            _logError = logError;
            _maxPages = Math.Max(0, maxPages);
        }

        public bool CanRead(string fileExtension)
        {
            return string.Equals(fileExtension?.TrimStart('.'), "pdf", StringComparison.OrdinalIgnoreCase);
        }

        public string ReadText(string filePath)
        {
            try
            {
                return ReadText(File.ReadAllBytes(filePath), filePath);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "PDF reader: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null on failure and logs it; filePath only names the document in the log.
        /// </summary>
        public string ReadText(byte[] data, string filePath)
        {
            try
            {
                using (var document = PdfDocument.Open(data))
                {
                    var text = new StringBuilder();
                    var pages = _maxPages > 0 ? document.GetPages().Take(_maxPages) : document.GetPages();
                    foreach (var page in pages)
                    {
                        var pageText = ContentOrderTextExtractor.GetText(page);
                        if (!string.IsNullOrWhiteSpace(pageText))
                        {
                            text.AppendLine(pageText.Trim());
                        }
                    }

                    return text.ToString();
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "PDF reader: " + ex.Message);
                return null;
            }
        }
    }
}
