/*
 * Wraps LegacyDocConverter as a file reader: ReadText checks the file's size, converts it from a
 * shared read stream and cuts the text to the length limit. On any exception it logs and returns
 * null, which FolderTextLoader counts as an error.
 */
using System;
using System.IO;

namespace TormeRa.LegacyDocReader
{
    /// <summary>
    /// Reads Word 97-2003 documents (.doc) through LegacyDocConverter, within a file size limit and
    /// a limit on the length of the text returned.
    /// </summary>
    public class LegacyDocFileReader : TormeRa.Readers.IFileReader
    {
        private readonly Action<string, string> _logError;
        private readonly long _maxFileSizeBytes;
        private readonly int _maxTextLength;

        public LegacyDocFileReader(Action<string, string> logError, int maxFileSizeMb, int maxTextLength)
        {
            _logError = logError;
            // At least 1 MB: a limit of 0 or less gives 1048576 bytes.
            _maxFileSizeBytes = (long)Math.Max(1, maxFileSizeMb) * 1024 * 1024;
            // A negative length becomes 0, which cuts every text to an empty string.
            _maxTextLength = Math.Max(0, maxTextLength);
        }

        public bool CanRead(string fileExtension)
        {
            // Case-sensitive and without the dot.
            return fileExtension == "doc";
        }

        public string ReadText(string filePath)
        {
            try
            {
                if (new FileInfo(filePath).Length > _maxFileSizeBytes)
                {
                    _logError?.Invoke(filePath, "The Word document is larger than the size limit and was skipped.");
                    return null;
                }

                // FileShare.ReadWrite lets a document that another program holds open for writing
                // still be read.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var text = LegacyDocConverter.ConvertToText(stream);
                    return text.Length > _maxTextLength ? text.Substring(0, _maxTextLength) : text;
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "Word document could not be read: " + ex.Message);
                return null;
            }
        }
    }
}
