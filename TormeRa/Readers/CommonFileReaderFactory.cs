using System;
using System.Collections.Generic;

namespace TormeRa.Readers
{
    /// <summary>
    /// Builds the readers for every file type the program offers. The legacy .doc, .ppt and .wpd
    /// readers and the WPS reader are added after these by the caller; since the first reader to
    /// claim an extension wins, none of the base readers claims theirs.
    /// </summary>
    public static class CommonFileReaderFactory
    {
        public static List<IFileReader> CreateBaseReaders(string textFileExtensions, int maxFileSizeMb,
            Action<string, string> logError, Action<string> logMessage, int maxPdfPages)
        {
            var pdfReader = new PdfReader(logError, maxPdfPages);
            var readers = new List<IFileReader>
            {
                new PlainTextReader(textFileExtensions, maxFileSizeMb, logError),
                new MhtReader(logError),
                new RtfReader(logError),
                pdfReader,
                new WordOpenXmlReader(logError),
                new LegacyExcelReader(logError),
                new SpreadsheetOpenXmlReader(logError),
                new OpenXmlPresentationReader(logError),
                new OpenDocumentReader(logError),
                new EmailReader(logError),
                new EpubPackageReader(logError),
                new OfdReader(logError),
                new XmindReader(logError),
                new CajReader(pdfReader, logError),
                new CoreMediaMetadataReader(FileEnumerationOptions.DefaultAudioFileExtensions,
                    FileEnumerationOptions.DefaultVideoFileExtensions,
                    FileEnumerationOptions.DefaultImageFileExtensions, logError)
            };
            logMessage?.Invoke("File readers ready: " + readers.Count + " base readers.");
            return readers;
        }

        /// <summary>
        /// The WPS reader hands each file to the reader of its real container: the two binary
        /// readers given here, and the Excel and OpenXml readers it creates.
        /// </summary>
        public static IFileReader CreateWpsOfficeReader(Action<string, string> logError,
            IFileReader wordBinaryReader, IFileReader powerPointBinaryReader)
        {
            return new WpsOfficeReader(logError, wordBinaryReader, new LegacyExcelReader(logError),
                powerPointBinaryReader, new WordOpenXmlReader(logError), new SpreadsheetOpenXmlReader(logError),
                new OpenXmlPresentationReader(logError));
        }
    }
}
