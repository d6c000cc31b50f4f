/*
 * Classifies a file by its first eight bytes as an OLE compound file or a ZIP archive, then looks
 * inside to tell Word, Excel, PowerPoint and encrypted OpenXML containers apart. Compound files
 * are opened with NPOI's POIFS and checked for named root streams, while ZIP files are checked for
 * the main part of each OpenXML format. Each step reopens the file read-only with sharing allowed.
 * Exceptions from opening or parsing are not caught here. A file matching neither signature,
 * including one shorter than four bytes, is Unknown.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TormeRa.Readers
{
    public static class OfficeContainerDetector
    {
        /// <summary>
        /// Root stream names looked for in DetectCompoundFile.
        /// </summary>
        public const string WordDocumentStreamName = "WordDocument";
        public const string WorkbookStreamName = "Workbook";
        public const string LegacyWorkbookStreamName = "Book";
        public const string PowerPointDocumentStreamName = "PowerPoint Document";
        public const string EncryptedPackageStreamName = "EncryptedPackage";

        /// <summary>
        /// Signature of an OLE compound file.
        /// </summary>
        private static readonly byte[] CompoundFileSignature =
        {
            0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1
        };

        /// <summary>
        /// Signature of a ZIP local file header.
        /// </summary>
        private static readonly byte[] ZipSignature = { 0x50, 0x4B, 0x03, 0x04 };

        public static OfficeContainerKind Detect(string filePath)
        {
            // Reads up to eight bytes, enough for either signature; the ZIP test only needs the
            // first four.
            var header = ReadHeader(filePath, CompoundFileSignature.Length);
            if (StartsWith(header, CompoundFileSignature))
                return DetectCompoundFile(filePath);
            if (StartsWith(header, ZipSignature))
                return DetectZipPackage(filePath);

            return OfficeContainerKind.Unknown;
        }

        private static OfficeContainerKind DetectCompoundFile(string filePath)
        {
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var document = new NPOI.POIFS.FileSystem.POIFSFileSystem(stream);
                try
                {
                    var root = document.Root;
                    // The checks run in this order, so a file with both a WordDocument and a
                    // Workbook stream counts as Word. EncryptedPackage is reported only when none
                    // of the document streams exist.
                    if (root.HasEntry(WordDocumentStreamName))
                        return OfficeContainerKind.WordBinary;
                    if (root.HasEntry(WorkbookStreamName) || root.HasEntry(LegacyWorkbookStreamName))
                        return OfficeContainerKind.ExcelBinary;
                    if (root.HasEntry(PowerPointDocumentStreamName))
                        return OfficeContainerKind.PowerPointBinary;
                    if (root.HasEntry(EncryptedPackageStreamName))
                        return OfficeContainerKind.EncryptedOpenXml;

                    return OfficeContainerKind.OtherCompoundFile;
                }
                finally
                {
                    // Close in the finally block releases the file system even when a check
                    // throws; the stream itself is disposed by the outer using.
                    document.Close();
                }
            }
        }

        /// <summary>
        /// Entry names are matched exactly as given, and the first match in Word, spreadsheet,
        /// presentation order wins.
        /// </summary>
        private static OfficeContainerKind DetectZipPackage(string filePath)
        {
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                if (archive.GetEntry("word/document.xml") != null)
                    return OfficeContainerKind.WordOpenXml;
                if (archive.GetEntry("xl/workbook.xml") != null)
                    return OfficeContainerKind.SpreadsheetOpenXml;
                if (archive.GetEntry("ppt/presentation.xml") != null)
                    return OfficeContainerKind.PresentationOpenXml;

                return OfficeContainerKind.OtherZip;
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. On an early end of
        /// file, the array is shrunk to the bytes actually read, so StartsWith sees a short header
        /// and fails its length check.
        /// </summary>
        private static byte[] ReadHeader(string filePath, int length)
        {
            var bytes = new byte[length];
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var offset = 0;
                while (offset < length)
                {
                    var read = stream.Read(bytes, offset, length - offset);
                    if (read <= 0) break;
                    offset += read;
                }

                if (offset < length)
                    Array.Resize(ref bytes, offset);
            }
            return bytes;
        }

        /// <summary>
        /// Compares only as many leading bytes as the signature has; data shorter than the
        /// signature never matches.
        /// </summary>
        private static bool StartsWith(byte[] data, byte[] signature)
        {
            if (data.Length < signature.Length)
                return false;

            for (var i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                    return false;
            }
            return true;
        }
    }
}
