/*
 * Claims files by a configured extension set and reads a claimed file whole into memory only after
 * checking its size, leaving the choice of encoding to TextEncodingDetector.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads text and source files of the extensions it is given, detecting their encoding with
    /// TextEncodingDetector. Files over the size limit are skipped and logged.
    /// </summary>
    public class PlainTextReader : IFileReader
    {
        private readonly HashSet<string> _extensions;
        private readonly long _maxFileSizeBytes;
        private readonly Action<string, string> _logError;

        public PlainTextReader(string textFileExtensions, int maxFileSizeMb, Action<string, string> logError)
        {
            _extensions = FileExtensionMatcher.ParseExtensions(textFileExtensions);
            // Limits below 1 MB are raised to 1 MB. The long cast keeps large limits from
            // overflowing, e.g. 4096 MB gives 4,294,967,296 bytes.
            _maxFileSizeBytes = (long)Math.Max(1, maxFileSizeMb) * 1024 * 1024;
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return FileExtensionMatcher.ContainsExtension(_extensions, fileExtension);
        }

        public string ReadText(string filePath)
        {
            try
            {
                // A file exactly at the limit is still read; a missing file throws here and is
                // logged below.
                if (new FileInfo(filePath).Length > _maxFileSizeBytes)
                {
                    _logError?.Invoke(filePath, "The text file is larger than the size limit and was skipped.");
                    return null;
                }

                return TextEncodingDetector.Decode(File.ReadAllBytes(filePath));
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }
    }
}
