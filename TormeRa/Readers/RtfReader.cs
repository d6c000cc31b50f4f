using System;
using System.IO;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads Rich Text Format documents: RtfPipe turns the RTF into HTML, which is then reduced to
    /// plain text with its paragraph breaks.
    /// </summary>
    public class RtfReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        public RtfReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension == "rtf";
        }

        public string ReadText(string filePath)
        {
            try
            {
                using (var reader = new StreamReader(filePath, TextEncodingDetector.Detect(File.ReadAllBytes(filePath), 0, out _)))
                {
                    return SearchResultExporter.HtmlToPlainText(RtfPipe.Rtf.ToHtml(reader));
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }
    }
}
