/*
 * ReadText checks the signature and a 16-byte minimum, rejects encrypted files, takes the document
 * start from the pointer at offset 4, and hands the bytes from there to a decoder chosen by the
 * major-version byte. Both decoders scan byte by byte, appending printable ASCII, turning some
 * codes into spaces or line breaks and skipping others by a fixed or stated length; Tidy then
 * trims each line.
 */
using System;
using System.IO;
using System.Text;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads the document text of WordPerfect files (.wpd, versions 5 and 6 and later) and leaves
    /// out their formatting codes. Hard returns become line breaks.
    /// </summary>
    public class WpdPlainTextReader : IFileReader
    {
        private static readonly byte[] Signature = { 0xFF, (byte)'W', (byte)'P', (byte)'C' };
        private const int DocumentPointerOffset = 4;
        private const int MajorVersionOffset = 10;
        private const int EncryptionOffset = 12;

        /// <summary>Lengths of the WordPerfect 5 fixed-length codes 0xC0 to 0xC7.</summary>
        private static readonly int[] Wp5FixedLengths = { 4, 9, 11, 3, 3, 5, 6, 7 };

        private readonly Action<string, string> _logError;

        public WpdPlainTextReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension == "wpd";
        }

        public string ReadText(string filePath)
        {
            try
            {
                var data = File.ReadAllBytes(filePath);
                // The 16-byte minimum keeps the header reads at offsets 4, 10 and 12 inside the
                // array.
                if (data.Length < 16 || data[0] != Signature[0] || data[1] != Signature[1] || data[2] != Signature[2] || data[3] != Signature[3])
                {
                    throw new InvalidDataException("The file is not a WordPerfect document.");
                }

                // Any nonzero value in the two bytes at offset 12 is taken as protection.
                if (BitConverter.ToUInt16(data, EncryptionOffset) != 0)
                {
                    throw new InvalidDataException("Password-protected documents are not supported.");
                }

                int start = BitConverter.ToInt32(data, DocumentPointerOffset);
                // A pointer equal to the length passes and yields empty text.
                if (start < 16 || start > data.Length)
                {
                    throw new InvalidDataException("The document pointer is damaged.");
                }

                // Major version 0 selects the version 5 decoder; every other value selects the
                // version 6 decoder.
                return data[MajorVersionOffset] == 0 ? ReadVersion5(data, start) : ReadVersion6(data, start);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, "WordPerfect file could not be read: " + ex.Message);
                return null;
            }
        }

        private static string ReadVersion5(byte[] data, int position)
        {
            var text = new StringBuilder();
            while (position < data.Length)
            {
                byte code = data[position];
                // Only 0x20 to 0x7E become characters. A fixed code skips its table length counted
                // from the code byte, e.g. 0xC2 skips 11 bytes; a code from 0xD0 skips 4 plus the
                // length at offset 2, so 14 bytes for 10. Unmatched bytes, and 0xD0 codes with
                // under 4 bytes left, advance by one.
                if (code >= 0x20 && code < 0x7F) { text.Append((char)code); position++; }
                else if (code == 0x0A || code == 0x0C || code == 0x0B) { text.Append('\n'); position++; }
                else if (code == 0x0D || code == 0x09) { text.Append(' '); position++; }
                else if (code >= 0xC0 && code <= 0xC7) position += Wp5FixedLengths[code - 0xC0];
                else if (code >= 0xD0 && position + 4 <= data.Length) position += 4 + BitConverter.ToUInt16(data, position + 2);
                else position++;
            }

            return Tidy(text);
        }

        private static string ReadVersion6(byte[] data, int position)
        {
            var text = new StringBuilder();
            while (position < data.Length)
            {
                byte code = data[position];
                // Codes 0xD0 to 0xEF skip their stated size but at least 4, so a size of 0 or 2
                // cannot stall the loop; with under 4 bytes left they advance by one.
                if (code >= 0x20 && code < 0x7F) { text.Append((char)code); position++; }
                else if (code == 0x80 || code == 0x81) { text.Append(' '); position++; }
                else if (code >= 0xC7 && code <= 0xCF) { text.Append('\n'); position++; }
                else if (code >= 0xD0 && code <= 0xEF && position + 4 <= data.Length)
                {
                    // Variable-length group: code, subgroup, then its total size.
                    position += Math.Max(4, (int)BitConverter.ToUInt16(data, position + 2));
                }
                else if (code == 0xF0) position += 4;
                else position++;
            }

            return Tidy(text);
        }

        private static string Tidy(StringBuilder text)
        {
            // Blank lines stay, e.g. "  a \n\n b " becomes a, an empty line and b joined by
            // Environment.NewLine.
            var lines = text.ToString().Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
            }

            return string.Join(Environment.NewLine, lines).Trim();
        }
    }
}
