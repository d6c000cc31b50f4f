/*
 * Extracts plain text from CNKI document files. It reads the leading bytes to identify the
 * container format. The content then either becomes PDF bytes for the injected PdfReader or is
 * decoded directly from HN page records. KDH content is XOR-decoded; CAJ content is wrapped with a
 * new header, page tree, catalog, cross-reference table and trailer. HN and C8 files are walked
 * through their page table, with each text section inflated if marked and its character commands
 * decoded as GBK. ReadText is the only entry point: it logs through the optional callback and
 * returns null on failure or an unknown format, or empty text for image-only HN files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TormeRa.Readers
{
    public class CajReader : IFileReader
    {
        /// <summary>
        /// Compared case-insensitively and without a leading dot, so ".CAJ" and "caj" are both
        /// accepted by CanRead.
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "caj", "kdh", "nh"
        };

        /// <summary>
        /// XOR key applied repeatedly to the bytes after KdhDataOffset; the byte at decoded index i
        /// uses key byte i % 6.
        /// </summary>
        private static readonly byte[] KdhKey = Encoding.ASCII.GetBytes("FZHMEI");
        private const int KdhDataOffset = 254;
        private const int CajPageCountOffset = 16;
        private const int HnPageCountOffset = 144;
        private const int HnTocCountOffset = 344;
        private const int HnTocEntrySize = 308;
        private const int HnPageEntrySize = 20;
        /// <summary>
        /// Code page 28591 maps each byte 0–255 to the same code point, so strings built with it
        /// keep one char per byte: string indices equal byte offsets, and GetBytes returns the
        /// original bytes.
        /// </summary>
        private static readonly Encoding Latin1;
        /// <summary>
        /// Throws on invalid byte pairs instead of substituting a replacement character, which lets
        /// AppendGbkCharacter drop undecodable pairs.
        /// </summary>
        private static readonly Encoding StrictGbk;
        /// <summary>
        /// The lookbehind stops a match from starting in the middle of a longer digit run, so only
        /// whole object numbers are captured.
        /// </summary>
        private static readonly Regex ObjectStartRegex = new Regex(
            @"(?<![0-9])(\d+)\s+0\s+obj\b",
            RegexOptions.Compiled);
        private static readonly Regex ParentRegex = new Regex(
            @"/Parent\s+(\d+)\s+0\s+R",
            RegexOptions.Compiled);
        private static readonly Regex TypeRegex = new Regex(
            @"/Type\s*/(Pages|Page)\b",
            RegexOptions.Compiled);
        private static readonly Regex CountRegex = new Regex(
            @"/Count\s+(\d+)",
            RegexOptions.Compiled);

        private readonly PdfReader _pdfReader;
        private readonly Action<string, string> _logError;

        /// <summary>
        /// Registering the code pages provider must happen before code pages 28591 and 936 are
        /// requested, since on .NET Core they are not available by default.
        /// </summary>
        static CajReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Latin1 = Encoding.GetEncoding(28591);
            StrictGbk =
                Encoding.GetEncoding(936, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }

        /// <summary>
        /// A PdfReader is required because three of the formats end as PDF bytes; logError may be
        /// null, and every use of it is null-conditional.
        /// </summary>
        public CajReader(PdfReader pdfReader, Action<string, string> logError)
        {
            _pdfReader = pdfReader ?? throw new ArgumentNullException(nameof(pdfReader));
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return !string.IsNullOrEmpty(fileExtension) &&
                   SupportedExtensions.Contains(fileExtension.TrimStart('.'));
        }

        /// <summary>
        /// Reads the whole file into memory. Any exception from reading, decoding or PDF parsing is
        /// caught, logged with its message, and turned into a null result.
        /// </summary>
        public string ReadText(string filePath)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                switch (DetectFormat(bytes))
                {
                    case CajFormat.Pdf:
                        return _pdfReader.ReadText(bytes, filePath);
                    case CajFormat.Kdh:
                        return _pdfReader.ReadText(DecryptKdh(bytes), filePath);
                    case CajFormat.Caj:
                        return _pdfReader.ReadText(RebuildCajPdf(bytes), filePath);
                    case CajFormat.Hn:
                    case CajFormat.HnWithoutToc:
                    case CajFormat.C8:
                        return ReadHn(bytes, DetectFormat(bytes), filePath);
                    default:
                        _logError?.Invoke(filePath, "Unsupported CNKI file format.");
                        return null;
                }
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, $"CNKI file could not be read: {ex.Message}");
                return null;
            }
        }

        internal enum CajFormat
        {
            Unknown,
            Pdf,
            Kdh,
            Caj,
            Hn,
            HnWithoutToc,
            C8
        }

        /// <summary>
        /// Checks run in a fixed order: a leading 0xC8 byte wins over everything, then the "HN"
        /// prefix, then the four-byte magics. Inputs shorter than 8 bytes are Unknown, which also
        /// keeps the index reads below in range.
        /// </summary>
        internal static CajFormat DetectFormat(byte[] data)
        {
            if (data == null || data.Length < 8)
            {
                return CajFormat.Unknown;
            }

            if (data[0] == 0xC8)
            {
                return CajFormat.C8;
            }

            // An HN file whose bytes 4 and 5 are 0xC8 and 0x00 is treated as having no table of
            // contents; ReadHn then uses a fixed page table offset.
            if (data[0] == (byte)'H' && data[1] == (byte)'N')
            {
                return data[4] == 0xC8 && data[5] == 0x00
                    ? CajFormat.HnWithoutToc
                    : CajFormat.Hn;
            }

            string magic = Latin1.GetString(data, 0, 4);
            if (magic == "%PDF")
            {
                return CajFormat.Pdf;
            }

            if (magic == "KDH ")
            {
                return CajFormat.Kdh;
            }

            // Trailing NULs are trimmed, so a magic of "CAJ" followed by a zero byte is
            // recognized.
            if (magic.TrimEnd('\0') == "CAJ")
            {
                return CajFormat.Caj;
            }

            return CajFormat.Unknown;
        }

        /// <summary>
        /// Skips the 254-byte header and XORs the rest with KdhKey. For example, data[254 + 7] is
        /// XORed with KdhKey[1].
        /// </summary>
        internal static byte[] DecryptKdh(byte[] data)
        {
            if (data.Length <= KdhDataOffset)
            {
                throw new InvalidDataException("The KDH file is too short.");
            }

            var pdf = new byte[data.Length - KdhDataOffset];
            for (int i = 0; i < pdf.Length; i++)
            {
                pdf[i] = (byte)(data[KdhDataOffset + i] ^ KdhKey[i % KdhKey.Length]);
            }

            // Anything after the last "%%EOF" marker is cut off; end + 5 keeps the five marker
            // characters themselves. Nothing is trimmed when the marker is missing or already at
            // the very end.
            int end = Latin1.GetString(pdf).LastIndexOf("%%EOF", StringComparison.Ordinal);
            if (end >= 0 && end + 5 < pdf.Length)
            {
                Array.Resize(ref pdf, end + 5);
            }

            return pdf;
        }

        /// <summary>
        /// Builds a standalone PDF from the object text embedded in a CAJ file and returns it as
        /// Latin1 bytes so all offsets stay byte-exact.
        /// </summary>
        internal static byte[] RebuildCajPdf(byte[] data)
        {
            // The 32-bit value at byte 20 locates another 32-bit value, which gives the start of
            // the PDF objects. The range check keeps the second ToInt32 inside the array.
            int firstObjectOffset = BitConverter.ToInt32(data, HnPageEntrySize);
            if (firstObjectOffset <= 0 || firstObjectOffset > data.Length - 4)
            {
                throw new InvalidDataException("The CAJ file has no PDF data.");
            }

            int pdfDataOffset = BitConverter.ToInt32(data, firstObjectOffset);
            string caj = Latin1.GetString(data);
            // The object text runs from pdfDataOffset through the end of the last "endobj" in the
            // file; if that marker lies before the start, there are no objects to copy.
            int lastEnd = caj.LastIndexOf("endobj", StringComparison.Ordinal);
            if (pdfDataOffset <= 0 || lastEnd < pdfDataOffset)
            {
                throw new InvalidDataException("The CAJ file has no PDF objects.");
            }

            var pdf = new StringBuilder();
            pdf.Append("%PDF-1.4\r\n");
            pdf.Append(caj, pdfDataOffset,
                lastEnd + "endobj".Length - pdfDataOffset);
            pdf.Append("\r\n");

            Dictionary<int, string> objects = ReadObjects(pdf.ToString());
            if (objects.Count == 0)
            {
                throw new InvalidDataException("The CAJ file has no PDF objects.");
            }

            // New objects are numbered above the highest existing one, and above any missing
            // parent rebuilt under its own number, so they never collide.
            int nextObjectNumber = objects.Keys.Max() + 1;
            int rootPages = AddMissingPageTree(objects, pdf, ref nextObjectNumber);

            // The catalog takes the next free number after any page tree nodes added above, so it
            // cannot reuse an existing object number.
            int catalogNumber = nextObjectNumber++;
            pdf.Append(catalogNumber).Append(" 0 obj\r\n<< /Type /Catalog /Pages ")
                .Append(rootPages).Append(" 0 R >>\r\nendobj\r\n");

            string body = pdf.ToString();
            // Offsets are found again on the finished body because the "%PDF-1.4" header and the
            // appended objects shift every position.
            Dictionary<int, int> offsets = FindObjectOffsets(body);
            // Numbers without an object, including gaps in the numbering, get free entries, so the
            // table covers every number from 0 to the highest one. Each offset is written as ten
            // zero-padded digits; for example, 1234 becomes 0000001234.
            int xrefSize = offsets.Keys.Max() + 1;
            var xref = new StringBuilder();
            xref.Append("xref\r\n0 ").Append(xrefSize).Append("\r\n");
            xref.Append("0000000000 65535 f\r\n");
            for (int number = 1; number < xrefSize; number++)
            {
                if (offsets.TryGetValue(number, out int offset))
                {
                    xref.Append(offset.ToString("D10")).Append(" 00000 n\r\n");
                }
                else
                {
                    xref.Append("0000000000 00000 f\r\n");
                }
            }
            // The xref table starts right after the body, so startxref is body.Length, a byte
            // offset because of Latin1.
            xref.Append("trailer\r\n<< /Size ").Append(xrefSize).Append(" /Root ")
                .Append(catalogNumber).Append(" 0 R >>\r\nstartxref\r\n")
                .Append(body.Length).Append("\r\n%%EOF\r\n");

            return Latin1.GetBytes(body + xref);
        }

        /// <summary>
        /// Maps each object number to its text from the header up to, but not including, the next
        /// "endobj". Headers with no "endobj" after them are left out.
        /// </summary>
        private static Dictionary<int, string> ReadObjects(string pdf)
        {
            var objects = new Dictionary<int, string>();
            Dictionary<int, int> offsets = FindObjectOffsets(pdf);
            foreach (KeyValuePair<int, int> item in offsets)
            {
                int endObj = pdf.IndexOf("endobj", item.Value, StringComparison.Ordinal);
                if (endObj > item.Value)
                {
                    objects[item.Key] = pdf.Substring(item.Value, endObj - item.Value);
                }
            }
            return objects;
        }

        /// <summary>
        /// Returns the character offset of each object header. When a number appears more than
        /// once, a header whose "endobj" comes before the next header replaces any earlier offset.
        /// A header without one is kept only if the number has not been seen yet.
        /// </summary>
        private static Dictionary<int, int> FindObjectOffsets(string pdf)
        {
            var offsets = new Dictionary<int, int>();
            var inObjectStream = new HashSet<int>();
            MatchCollection headers = ObjectStartRegex.Matches(pdf);
            for (int i = 0; i < headers.Count; i++)
            {
                Match header = headers[i];
                int number = int.Parse(header.Groups[1].Value);
                int nextHeader = i + 1 < headers.Count
                    ? headers[i + 1].Index
                    : pdf.Length;
                int end = pdf.IndexOf("endobj", header.Index, StringComparison.Ordinal);
                if (end >= 0 && end < nextHeader)
                {
                    offsets[number] = header.Index;
                    inObjectStream.Add(number);
                }
                else if (!offsets.ContainsKey(number))
                {
                    offsets[number] = header.Index;
                }
            }
            return offsets;
        }

        /// <summary>
        /// Works out which page tree node should be the catalog's root. Each /Page counts one page
        /// and each /Pages counts its /Count (0 if absent). Objects are grouped under the number
        /// named in their /Parent. A parent number with no object of its own gets a /Pages node
        /// written for it. Example: pages 3 and 4 both name /Parent 10 and object 10 is absent, so
        /// "10 0 obj &lt;&lt; /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 &gt;&gt;" is appended and
        /// 10 is returned.
        /// </summary>
        private static int AddMissingPageTree(Dictionary<int, string> objects,
            StringBuilder pdf, ref int nextNumber)
        {
            var kids = new Dictionary<int, List<int>>();
            var pageCounts = new Dictionary<int, int>();
            var roots = new List<int>();
            foreach (var item in objects)
            {
                string dict = item.Value;
                // Only the dictionary before any stream data is searched, so stream content cannot
                // be mistaken for /Type, /Count or /Parent entries.
                int stream = dict.IndexOf("stream", StringComparison.Ordinal);
                if (stream >= 0)
                {
                    dict = dict.Substring(0, stream);
                }

                Match type = TypeRegex.Match(dict);
                if (!type.Success)
                {
                    continue;
                }

                // The regex tries "Pages" before "Page", so a /Pages node is never classed as a
                // single page.
                bool isPages = type.Groups[1].Value == "Pages";
                if (isPages)
                {
                    Match count = CountRegex.Match(dict);
                    pageCounts[item.Key] = count.Success
                        ? int.Parse(count.Groups[1].Value)
                        : 0;
                }
                else
                {
                    pageCounts[item.Key] = 1;
                }

                // A /Pages node without /Parent is a candidate root; a /Page without one is
                // counted but not attached anywhere.
                Match parent = ParentRegex.Match(dict);
                if (parent.Success)
                {
                    int parentNumber = int.Parse(parent.Groups[1].Value);
                    if (!kids.TryGetValue(parentNumber, out List<int> children))
                    {
                        children = new List<int>();
                        kids[parentNumber] = children;
                    }
                    children.Add(item.Key);
                }
                else if (isPages)
                {
                    roots.Add(item.Key);
                }
            }

            List<int> missingRoots = kids.Keys
                .Where(number => !objects.ContainsKey(number))
                .ToList();
            // When every referenced parent exists, the first parentless /Pages node found is used
            // as the root; having none is an error.
            if (missingRoots.Count == 0)
            {
                if (roots.Count == 0)
                {
                    throw new InvalidDataException("The CAJ file has no page tree.");
                }
                return roots[0];
            }

            // Rebuilt parents keep their own numbers, so nextNumber is moved past the highest of
            // them.
            nextNumber = Math.Max(nextNumber, missingRoots.Max() + 1);
            foreach (int number in missingRoots)
            {
                List<int> children = kids[number];
                // Children missing from pageCounts add 0 to the sum.
                int count = children.Sum(kid =>
                    pageCounts.TryGetValue(kid, out int value) ? value : 0);
                AppendPagesNode(pdf, number, children, count, null);
                pageCounts[number] = count;
            }

            // With several rebuilt parents, a new /Pages root is created that lists all of them
            // and sums their counts.
            if (missingRoots.Count == 1)
            {
                return missingRoots[0];
            }

            int rootNumber = nextNumber++;
            AppendPagesNode(pdf, rootNumber, missingRoots,
                missingRoots.Sum(number => pageCounts[number]), null);
            return rootNumber;
        }

        /// <summary>
        /// Appends one /Pages object. /Parent is written only when parentNumber has a value.
        /// </summary>
        private static void AppendPagesNode(StringBuilder pdf, int number,
            IEnumerable<int> kids, int count, int? parentNumber)
        {
            pdf.Append(number).Append(" 0 obj\r\n<< /Type /Pages /Kids [");
            pdf.Append(string.Join(" ", kids.Select(kid => kid + " 0 R")));
            pdf.Append("] /Count ").Append(count);
            if (parentNumber.HasValue)
            {
                pdf.Append(" /Parent ").Append(parentNumber.Value).Append(" 0 R");
            }
            pdf.Append(" >>\r\nendobj\r\n");
        }

        /// <summary>
        /// Reads the page count and finds the 20-byte page table. Each page's text section is
        /// decoded and the pages are joined with blank lines. The result is normalized, and empty
        /// text is returned if it does not look like recognized text.
        /// </summary>
        private string ReadHn(byte[] data, CajFormat format, string filePath)
        {
            int countOffset = format == CajFormat.C8 ? 8 : HnPageCountOffset;
            int count = BitConverter.ToInt32(data, countOffset);
            int tableOffset;
            if (format == CajFormat.C8)
            {
                tableOffset = 0x50;
            }
            else if (format == CajFormat.HnWithoutToc)
            {
                tableOffset = 0xD8;
            }
            else
            {
                // With a table of contents, the page table follows it. For example, a tocCount of
                // 2 gives 0x15C + 2 × 308 = 348 + 616 = 964.
                int tocCount = BitConverter.ToInt32(data, HnTocCountOffset);
                tableOffset = 0x15C + HnTocEntrySize * tocCount;
            }

            // The product is computed as long so a large count cannot overflow before the
            // comparison with the file length.
            if (count <= 0 || tableOffset + count * (long)HnPageEntrySize > data.Length)
            {
                throw new InvalidDataException("The page table of the HN file is invalid.");
            }

            var text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                // Each entry holds the section offset at +0, the section size at +4 and a boundary
                // value at +16.
                int entry = tableOffset + i * HnPageEntrySize;
                int section = BitConverter.ToInt32(data, entry);
                int size = BitConverter.ToInt32(data, entry + 4);
                int boundary = BitConverter.ToInt32(data, entry + CajPageCountOffset);
                byte[] page = ReadHnTextSection(data, section, size);
                if (page == null)
                {
                    continue;
                }

                // The boundary value picks the page command layout that ParseHnPage decodes.
                bool oldStyle = boundary > section;
                string pageText = ParseHnPage(page, oldStyle);
                text.Append(pageText).Append("\n\n");
            }

            string result = NormalizeHnText(text.ToString());
            if (!LooksLikeRecognizedText(result))
            {
                _logError?.Invoke(filePath,
                    "The CNKI file contains only scanned page images without text.");
                return string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Returns the bytes of one page text section, or null when its offset or size is out of
        /// range. Sections without a "COMPRESSTEXT" marker at offset 0 or 8 are copied as-is.
        /// </summary>
        private static byte[] ReadHnTextSection(byte[] data, int offset, int size)
        {
            if (offset <= 0 || size <= 0 || (long)offset + size > data.Length)
            {
                return null;
            }

            int magic = -1;
            if (MatchesAscii(data, offset, "COMPRESSTEXT"))
            {
                magic = 0;
            }
            else if (MatchesAscii(data, offset + 8, "COMPRESSTEXT"))
            {
                magic = 8;
            }

            if (magic < 0)
            {
                var raw = new byte[size];
                Buffer.BlockCopy(data, offset, raw, 0, size);
                return raw;
            }

            // The uncompressed size follows the 12-byte marker, and compressed data starts 16
            // bytes after the marker. For example, with the marker at 1008 for a section at 1000,
            // the size is read at 1020 and the stream at 1024.
            int rawSize = BitConverter.ToInt32(data, offset + 12 + magic);
            int streamOffset = offset + 0x10 + magic;
            int streamLength = offset + size - streamOffset;
            // DeflateStream reads raw deflate data, so the first two bytes of the stream are
            // skipped before inflating.
            using (var memory = new MemoryStream(data, streamOffset + 2,
                streamLength - 2, false))
            using (var inflate = new DeflateStream(memory, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                CopyAtMost(inflate, output, rawSize);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Copies until limit bytes are written or the source ends early. A limit of 0 or less
        /// copies nothing. For example, a limit of 100000 takes reads of 81920 and 18080 bytes.
        /// </summary>
        private static void CopyAtMost(Stream source, Stream destination, int limit)
        {
            var buffer = new byte[81920];
            int remaining = limit;
            while (remaining > 0)
            {
                int read = source.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    break;
                }
                destination.Write(buffer, 0, read);
                remaining -= read;
            }
        }

        /// <summary>
        /// Compares each byte with the char code of the matching ASCII character; a range that runs
        /// past either end of the array gives false.
        /// </summary>
        private static bool MatchesAscii(byte[] data, int offset, string text)
        {
            if (offset < 0 || offset + text.Length > data.Length)
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (data[offset + i] != text[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the page as a series of 16-bit little-endian command words, each followed by
        /// operand bytes. Character codes are collected and everything else is skipped. The loop
        /// stops when fewer than two bytes remain.
        /// </summary>
        private static string ParseHnPage(byte[] page, bool oldStyle)
        {
            var text = new StringBuilder();
            int offset = 0;
            while (offset <= page.Length - 2)
            {
                // The low byte comes first, so bytes 0x01 0x80 give command 0x8001.
                int command = page[offset] | page[offset + 1] << 8;
                offset += 2;
                // This command is followed by 26 operand bytes, which are skipped.
                if (command == 0x800A)
                {
                    offset += 26;
                    continue;
                }

                // In the newer layout, 0x8001 has a 6-byte operand whose bytes 5 and 4 form one
                // character code. The character is skipped if the operand is cut short.
                if (!oldStyle && command == 0x8001)
                {
                    if (offset + 6 <= page.Length)
                    {
                        AppendGbkCharacter(text, page[offset + 5], page[offset + 4]);
                    }
                    offset += 6;
                    continue;
                }

                // In the old layout, 0x8001 starts a new line and 0x8070 continues the current
                // one. After 2 skipped bytes, 4-byte groups are read as characters until a group's
                // second byte is 0x80, which marks the next command.
                if (oldStyle && (command == 0x8001 || command == 0x8070))
                {
                    offset += 2;
                    if (command == 0x8001)
                    {
                        text.Append('\n');
                    }
                    while (offset + 3 < page.Length && page[offset + 1] != 0x80)
                    {
                        AppendGbkCharacter(text, page[offset + 3], page[offset + 2]);
                        offset += 4;
                    }
                    continue;
                }

                // Any other command is taken to have a 2-byte operand.
                offset += 2;
            }
            return text.ToString();
        }

        /// <summary>
        /// Four codes are mapped directly: 0xA389 to a tab, 0xA38A to a newline, 0xA3A0 to a space,
        /// and 0xA38D to nothing. Other codes are decoded as a GBK byte pair, and pairs that cannot
        /// be decoded are silently dropped.
        /// </summary>
        private static void AppendGbkCharacter(StringBuilder text, byte high, byte low)
        {
            int gbk = high << 8 | low;
            switch (gbk)
            {
                case 0xA389:
                    text.Append('\t');
                    return;
                case 0xA38A:
                    text.Append('\n');
                    return;
                case 0xA38D:
                    return;
                case 0xA3A0:
                    text.Append(' ');
                    return;
            }

            try
            {
                text.Append(StrictGbk.GetString(new[] { high, low }));
            }
            catch (DecoderFallbackException)
            {
            }
        }

        /// <summary>
        /// Removes NUL and CR characters and turns ideographic spaces into plain spaces. Selected
        /// full-width characters become ASCII, for example U+FF21 becomes 'A', while a full-width
        /// comma is left unchanged. Runs of three or more newlines become one blank line, and the
        /// ends are trimmed.
        /// </summary>
        private static string NormalizeHnText(string text)
        {
            var normalized = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                if (ch == '\0' || ch == '\r')
                {
                    continue;
                }

                if (ch >= '\uFF01' && ch <= '\uFF5E' &&
                    IsFullWidthAlphanumeric(ch))
                {
                    normalized.Append((char)(ch - 0xFEE0));
                    continue;
                }

                if (ch == '\u3000')
                {
                    normalized.Append(' ');
                    continue;
                }

                normalized.Append(ch);
            }

            return Regex.Replace(normalized.ToString(), @"\n{3,}", "\n\n").Trim();
        }

        /// <summary>
        /// Subtracting 0xFEE0 maps the full-width block U+FF01–U+FF5E onto ASCII 0x21–0x7E; only
        /// letters, digits and ". - / %" qualify.
        /// </summary>
        private static bool IsFullWidthAlphanumeric(char c)
        {
            char ascii = (char)(c - 0xFEE0);
            return char.IsLetterOrDigit(ascii) || ascii == '.' || ascii == '-' ||
                   ascii == '/' || ascii == '%';
        }

        /// <summary>
        /// Requires at least 20 non-whitespace characters, at least half of them letters or digits;
        /// CJK ideographs count as letters. For example, 30 visible characters with 14 letters give
        /// 28 &lt; 30, so the text is rejected.
        /// </summary>
        private static bool LooksLikeRecognizedText(string text)
        {
            int visible = 0;
            int meaningful = 0;
            foreach (char ch in text)
            {
                if (char.IsWhiteSpace(ch))
                {
                    continue;
                }

                visible++;
                if (char.IsLetterOrDigit(ch))
                {
                    meaningful++;
                }
            }

            return visible >= 20 && meaningful * 2 >= visible;
        }
    }
}
