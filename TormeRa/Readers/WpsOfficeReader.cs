/*
 * Extracts text from WPS Office files by inspecting the file content instead of trusting the
 * extension. CanRead accepts the six WPS extensions. ReadText asks OfficeContainerDetector which
 * container kind the bytes hold and hands the file to the matching injected Office reader. When
 * detection throws, or no reader matches the kind, it logs a reason through the optional error
 * callback and returns null.
 */
using System;
using System.Collections.Generic;

namespace TormeRa.Readers
{
    /// <summary>
    /// Extracts text from WPS Office documents. The extension and the file
    /// content are checked together, so a Microsoft Office file that was
    /// renamed with a WPS extension still reaches the Office reader that
    /// matches its content.
    /// </summary>
    public class WpsOfficeReader : IFileReader
    {
        /// <summary>
        /// WPS Writer and document-template extensions, including legacy
        /// Works documents.
        /// </summary>
        public const string WriterExtensions = " .wps .wpt ";

        /// <summary>
        /// WPS spreadsheet and electronic-template extensions.
        /// </summary>
        public const string SpreadsheetExtensions = " .et .ett ";

        /// <summary>
        /// WPS presentation and presentation-template extensions.
        /// </summary>
        public const string PresentationExtensions = " .dps .dpt ";

        /// <summary>
        /// Entries are stored without a leading dot and compared case-insensitively, so CanRead
        /// turns ".WPS" into "WPS" and it matches "wps".
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "wps", "wpt", "dps", "dpt", "et", "ett"
        };

        /// <summary>
        /// Optional callback that takes the file path and a message; every call site uses ?.Invoke,
        /// so passing null just disables logging.
        /// </summary>
        private readonly Action<string, string> _logError;
        /// <summary>
        /// The six delegate readers are only reached through SelectReader; if one was passed as
        /// null, files of that kind are logged as unsupported rather than read.
        /// </summary>
        private readonly IFileReader _wordBinaryReader;
        private readonly IFileReader _excelBinaryReader;
        private readonly IFileReader _powerPointBinaryReader;
        private readonly IFileReader _wordOpenXmlReader;
        private readonly IFileReader _spreadsheetOpenXmlReader;
        private readonly IFileReader _presentationOpenXmlReader;

        public WpsOfficeReader(Action<string, string> logError, IFileReader wordBinaryReader,
            IFileReader excelBinaryReader, IFileReader powerPointBinaryReader,
            IFileReader wordOpenXmlReader, IFileReader spreadsheetOpenXmlReader,
            IFileReader presentationOpenXmlReader)
        {
            _logError = logError;
            _wordBinaryReader = wordBinaryReader;
            _excelBinaryReader = excelBinaryReader;
            _powerPointBinaryReader = powerPointBinaryReader;
            _wordOpenXmlReader = wordOpenXmlReader;
            _spreadsheetOpenXmlReader = spreadsheetOpenXmlReader;
            _presentationOpenXmlReader = presentationOpenXmlReader;
        }

        public bool CanRead(string fileExtension)
        {
            // Null or empty input returns false before trimming. TrimStart removes every leading
            // dot, so both "et" and ".et" are accepted.
            return !string.IsNullOrEmpty(fileExtension) && SupportedExtensions.Contains(fileExtension.TrimStart('.'));
        }

        /// <summary>
        /// The extension plays no part in choosing the reader; only the detected content kind does.
        /// Exceptions thrown by the chosen delegate reader are not caught here and reach the
        /// caller.
        /// </summary>
        public string ReadText(string filePath)
        {
            OfficeContainerKind kind;
            try
            {
                // A failure to open or inspect the file is caught, logged and turned into a null
                // result, not rethrown.
                kind = OfficeContainerDetector.Detect(filePath);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "WPS reader: could not inspect the file: " + ex.Message);
                return null;
            }

            var reader = SelectReader(kind);
            if (reader == null)
            {
                _logError?.Invoke(filePath, "WPS reader: " + DescribeUnsupported(filePath, kind));
                return null;
            }

            // The delegate's text, including a null result, is returned unchanged.
            return reader.ReadText(filePath);
        }

        /// <summary>
        /// Each Office binary or OpenXml kind maps to its reader. Every other kind, including
        /// OtherCompoundFile and EncryptedOpenXml, yields null.
        /// </summary>
        private IFileReader SelectReader(OfficeContainerKind kind)
        {
            switch (kind)
            {
                case OfficeContainerKind.WordBinary:
                    return _wordBinaryReader;
                case OfficeContainerKind.ExcelBinary:
                    return _excelBinaryReader;
                case OfficeContainerKind.PowerPointBinary:
                    return _powerPointBinaryReader;
                case OfficeContainerKind.WordOpenXml:
                    return _wordOpenXmlReader;
                case OfficeContainerKind.SpreadsheetOpenXml:
                    return _spreadsheetOpenXmlReader;
                case OfficeContainerKind.PresentationOpenXml:
                    return _presentationOpenXmlReader;
                default:
                    // Microsoft Works compound documents reach this point:
                    // their streams are not the Word 97 layout and their
                    // storages are not the Office 2007 package layout.
                    return null;
            }
        }

        private static string DescribeUnsupported(string filePath, OfficeContainerKind kind)
        {
            // GetExtension keeps the dot, so the dot is trimmed and the text lowercased:
            // "notes.WPS" becomes "wps". A null result flows through ?. and simply fails the
            // comparison below.
            var extension = System.IO.Path.GetExtension(filePath)?.TrimStart('.').ToLowerInvariant();
            switch (kind)
            {
                // Only a ".wps" file gets the Works hint. A ".wpt" or ".et" compound file with an
                // unknown layout gets the generic message.
                case OfficeContainerKind.OtherCompoundFile:
                    return extension == "wps"
                        ? "the file is not a WPS Writer document (it may be a Microsoft Works document) and was skipped."
                        : "the file uses an unsupported compound-file layout and was skipped.";
                case OfficeContainerKind.EncryptedOpenXml:
                    return "password-protected documents are not supported.";
                default:
                    return "the file content is not a supported WPS Office format and was skipped.";
            }
        }
    }
}
