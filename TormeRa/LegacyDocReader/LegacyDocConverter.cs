/*
 * Turns a Word binary compound file into plain text. ConvertToText opens the compound file, reads
 * the WordDocument stream, rejects encrypted documents and picks the table stream its flags name.
 * ReadPieces then walks the Clx in that table to the piece descriptors and decodes each piece's
 * characters from WordDocument in piece order. CleanText finally maps Word's control characters
 * and drops field instructions. Both streams are held whole in byte arrays, and the structural
 * checks raise InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using NPOI.POIFS.FileSystem;

namespace TormeRa.LegacyDocReader
{
    /// <summary>
    /// Converts Word 97-2003 documents (.doc) to plain text. The text is gathered through the piece
    /// table (the Clx in the table stream), so fast-saved and edited documents come out in order.
    /// Field instructions are dropped and field results kept.
    /// </summary>
    public static class LegacyDocConverter
    {
        private const int FibFlagsOffset = 0x000A;
        private const int FcClxOffset = 0x01A2;
        private const int LcbClxOffset = 0x01A6;
        private const ushort WhichTableStreamFlag = 0x0200;
        private const ushort EncryptedFlag = 0x0100;

        static LegacyDocConverter()
        {
            // On .NET Core, code page 1252 is only available after this provider is registered,
            // and ReadPieces needs it for 8-bit pieces.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>Reads the compound file and returns the document text.</summary>
        public static string ConvertToText(Stream compoundFile)
        {
            var fileSystem = new POIFSFileSystem(compoundFile);
            var wordDocument = ReadStream(fileSystem, "WordDocument");
            ushort flags = BitConverter.ToUInt16(wordDocument, FibFlagsOffset);
            if ((flags & EncryptedFlag) != 0)
            {
                throw new InvalidDataException("Password-protected documents are not supported.");
            }

            // The same flags word says which of the two table streams holds the piece table, so it
            // must be read before the table.
            var table = ReadStream(fileSystem, (flags & WhichTableStreamFlag) != 0 ? "1Table" : "0Table");
            return CleanText(ReadPieces(wordDocument, table));
        }

        private static byte[] ReadStream(POIFSFileSystem fileSystem, string name)
        {
            if (!fileSystem.Root.HasEntry(name))
            {
                throw new InvalidDataException("The document has no " + name + " stream.");
            }

            using (var stream = fileSystem.CreateDocumentInputStream(name))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        private static string ReadPieces(byte[] wordDocument, byte[] table)
        {
            int fcClx = BitConverter.ToInt32(wordDocument, FcClxOffset);
            int lcbClx = BitConverter.ToInt32(wordDocument, LcbClxOffset);
            // The Clx must lie wholly inside the table stream, and a zero length means the
            // document has no piece table.
            if (fcClx < 0 || lcbClx <= 0 || fcClx + lcbClx > table.Length)
            {
                throw new InvalidDataException("The piece table is missing.");
            }

            // The Clx is a run of Prc records (0x01, size, grpprl) followed by one Pcdt (0x02).
            int position = fcClx;
            while (table[position] == 0x01)
            {
                // A Prc takes one type byte, a 2-byte size and that many grpprl bytes, so a size
                // of 6 advances the position by 9.
                position += 3 + BitConverter.ToInt16(table, position + 1);
            }

            if (table[position] != 0x02)
            {
                throw new InvalidDataException("The piece table is damaged.");
            }

            int lcb = BitConverter.ToInt32(table, position + 1);
            int plcPcd = position + 5;
            // After the 0x02 byte and the 4-byte lcb, the PlcPcd holds n+1 character positions of
            // 4 bytes and n descriptors of 8 bytes, so lcb = 12n + 4. An lcb of 40 gives 3 pieces.
            int pieceCount = (lcb - 4) / 12;
            var cp1252 = Encoding.GetEncoding(1252);
            var text = new StringBuilder();
            for (int i = 0; i < pieceCount; i++)
            {
                int cpStart = BitConverter.ToInt32(table, plcPcd + i * 4);
                int cpEnd = BitConverter.ToInt32(table, plcPcd + (i + 1) * 4);
                // Descriptors follow all n+1 positions, and each one's fc sits 2 bytes into its 8
                // bytes.
                int pcd = plcPcd + (pieceCount + 1) * 4 + i * 8;
                uint fc = BitConverter.ToUInt32(table, pcd + 2);
                int length = cpEnd - cpStart;
                // Empty or reversed character ranges add no text.
                if (length <= 0)
                {
                    continue;
                }

                // Bit 30 marks 8-bit (cp1252) text stored at half the offset; otherwise UTF-16.
                bool compressed = (fc & 0x40000000) != 0;
                // For example, fc 0x40000800 is compressed, with offset 0x400 (1024). A
                // 10-character piece then spans 10 bytes compressed, or 20 bytes as UTF-16.
                int offset = compressed ? (int)((fc & ~0x40000000u) / 2) : (int)fc;
                int byteCount = compressed ? length : length * 2;
                if (offset < 0 || offset + byteCount > wordDocument.Length)
                {
                    throw new InvalidDataException("A text piece lies outside the document.");
                }

                text.Append(compressed
                    ? cp1252.GetString(wordDocument, offset, byteCount)
                    : Encoding.Unicode.GetString(wordDocument, offset, byteCount));
            }

            return text.ToString();
        }

        /// <summary>
        /// Turns Word's special characters into plain text: paragraph and line marks into line
        /// breaks, cell marks into tabs; field codes (between 0x13 and 0x14) are left out.
        /// </summary>
        private static string CleanText(string raw)
        {
            var text = new StringBuilder(raw.Length);
            int fieldDepth = 0;
            var inInstruction = new System.Collections.Generic.Stack<bool>();
            foreach (char c in raw)
            {
                switch (c)
                {
                    case '\u0013':
                        inInstruction.Push(true);
                        fieldDepth++;
                        continue;
                    case '\u0014':
                        if (inInstruction.Count > 0) { inInstruction.Pop(); inInstruction.Push(false); }
                        continue;
                    case '\u0015':
                        if (inInstruction.Count > 0) inInstruction.Pop();
                        fieldDepth = Math.Max(0, fieldDepth - 1);
                        continue;
                }

                if (inInstruction.Count > 0 && inInstruction.Peek())
                {
                    continue;
                }

                // Control characters other than tab and the marks handled here are dropped, and a
                // non-breaking space becomes an ordinary space.
                if (c == '\r' || c == '\u000B' || c == '\u000C') text.Append('\n');
                else if (c == '\u0007') text.Append('\t');
                else if (c == '\t' || c >= ' ') text.Append(c == '\u00A0' ? ' ' : c);
            }

            // Trimming removes the line breaks that leading or trailing paragraph marks produce.
            return text.ToString().Trim();
        }
    }
}
