/*
 * Extracts text from a .ppt by copying the PowerPoint Document stream out of the compound file
 * into a byte array and walking its record tree recursively. CollectText descends into every
 * container except MainMaster ones, decodes each text atom and appends it to one shared list,
 * which also serves to drop repeated strings. Lines keep the order in which their atoms occur in
 * the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NPOI.POIFS.FileSystem;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads PowerPoint 97-2003 presentations (.ppt): the text atoms of the slides and notes in the
    /// "PowerPoint Document" stream. Master slides (layout placeholders) are left out.
    /// </summary>
    public class PowerPointBinaryReader : IFileReader
    {
        /// <summary>
        /// A record is a container when the low four bits of its first byte equal this.
        /// </summary>
        private const int ContainerVersion = 0xF;
        private const ushort MainMasterType = 0x03F8;
        private const ushort TextCharsAtomType = 0x0FA0;
        private const ushort TextBytesAtomType = 0x0FA8;

        private readonly Action<string, string> _logError;

        public PowerPointBinaryReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension == "ppt";
        }

        public string ReadText(string filePath)
        {
            try
            {
                byte[] document;
                // ReadWrite sharing allows opening a file that another program holds open; the
                // stream is copied out before it closes.
                using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var fileSystem = new POIFSFileSystem(stream);
                    using (var input = fileSystem.CreateDocumentInputStream(OfficeContainerDetector.PowerPointDocumentStreamName))
                    using (var buffer = new MemoryStream())
                    {
                        input.CopyTo(buffer);
                        document = buffer.ToArray();
                    }
                }

                var lines = new List<string>();
                CollectText(document, 0, document.Length, lines);
                return string.Join(Environment.NewLine, lines);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "PowerPoint file could not be read: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks the records between start and end: each has an 8-byte header (version and instance,
        /// type, length); containers (version 0xF) are walked into.
        /// </summary>
        private static void CollectText(byte[] data, int start, int end, List<string> lines)
        {
            int position = start;
            // At least a full 8-byte header must remain; shorter trailing bytes are ignored.
            while (position + 8 <= end)
            {
                int version = data[position] & 0x0F;
                ushort type = BitConverter.ToUInt16(data, position + 2);
                int length = BitConverter.ToInt32(data, position + 4);
                int body = position + 8;
                // A bad length ends only this level: text gathered so far is kept, and the caller
                // resumes after its own container.
                if (length < 0 || body + length > end)
                {
                    break;
                }

                if (version == ContainerVersion)
                {
                    // A MainMaster container is skipped whole, with every atom inside it.
                    if (type != MainMasterType)
                    {
                        CollectText(data, body, body + length, lines);
                    }
                }
                else if (type == TextCharsAtomType || type == TextBytesAtomType)
                {
                    // TextChars atoms hold UTF-16LE, so 10 bytes give 5 characters; TextBytes
                    // atoms hold one byte per character, read as Latin-1.
                    var text = type == TextCharsAtomType
                        ? Encoding.Unicode.GetString(data, body, length)
                        : Encoding.Latin1.GetString(data, body, length);
                    // Carriage returns and vertical tabs become \n, so one list entry can hold
                    // several lines.
                    text = text.Replace('\r', '\n').Replace('\u000B', '\n').Trim();
                    // Slide text is stored both in the outline and in the slide's drawing.
                    if (text.Length > 0 && !lines.Contains(text))
                    {
                        lines.Add(text);
                    }
                }

                // Any other record is stepped over by its length.
                position = body + length;
            }
        }
    }
}
