/*
 * Picks an Encoding for a byte buffer, and Decode uses it to turn the buffer into a string. Detect
 * tries each source in turn: a byte order mark, then a strict UTF-8 scan that tolerates a small
 * share of bad sequences, then a charset or encoding declaration in the first 4096 bytes. Last
 * comes the UtfUnknown statistical guess over at most 262144 bytes. When that guess is weak or
 * names a Latin code page, the Windows ANSI code page is tried on Windows before settling on
 * Windows-1252. Code pages from a declaration or a guess pass through Normalize.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace TormeRa.Readers
{
    /// <summary>
    /// Detects the character encoding of a byte buffer. Falls back to the Windows ANSI code page
    /// or Windows-1252; the Chinese 936 family is mapped to GB18030 (54936) and Latin-1 (28591)
    /// to Windows-1252.
    /// </summary>
    public static class TextEncodingDetector
    {
        /// <summary>
        /// Caps only the bytes handed to the statistical detector; the UTF-8 scan reads the whole
        /// count and the declaration search has its own 4096-byte limit.
        /// </summary>
        private const int DetectionSampleBytes = 262144;
        private const int DeclarationSampleBytes = 4096;
        /// <summary>
        /// Confidence thresholds for the detector's guess: CJK guesses are taken at lower
        /// confidence, and Central European ones need more than other single-byte pages.
        /// </summary>
        private const float MinCjkConfidence = 0.3f;
        private const float MinSingleByteConfidence = 0.5f;
        private const float MinCentralEuropeanConfidence = 0.8f;
        private const int Windows1252 = 1252;

        /// <summary>
        /// Captures the name after charset= or encoding=, allowing spaces and an opening quote, so
        /// encoding="ISO-8859-2" yields ISO-8859-2; the character class stops at the closing quote.
        /// </summary>
        private static readonly Regex DeclaredCharsetRegex = new Regex(
            "(?:charset|encoding)\\s*=\\s*[\"']?\\s*([A-Za-z0-9_\\-:.]+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        static TextEncodingDetector()
        {
            // Registering this provider makes code pages such as 1252 and 54936 available to
            // Encoding.GetEncoding on .NET Core; every GetEncoding call in the class depends on
            // it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static string Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            int preambleLength;
            var encoding = Detect(data, data.Length, out preambleLength);
            // Starting after the preamble keeps the BOM out of the result, so no leading U+FEFF
            // character appears.
            return encoding.GetString(data, preambleLength, data.Length - preambleLength);
        }

        /// <param name="count">Number of valid bytes in <paramref name="data"/>.</param>
        /// <param name="preambleLength">Number of bytes occupied by the encoding preamble (BOM).</param>
        public static Encoding Detect(byte[] data, int count, out int preambleLength)
        {
            preambleLength = 0;
            // Clamps count to the array length; a null buffer becomes zero and yields UTF-8 with
            // no preamble.
            count = Math.Min(count, data != null ? data.Length : 0);
            if (count == 0)
            {
                return Encoding.UTF8;
            }

            var bom = DetectByteOrderMark(data, count, out preambleLength);
            if (bom != null)
            {
                return bom;
            }

            // Runs on the full count; pure ASCII has no invalid sequences, so it is reported as
            // UTF-8 here, before any declaration is consulted.
            if (IsMostlyUtf8(data, count))
            {
                return Encoding.UTF8;
            }

            var declared = FindDeclaredEncoding(data, count);
            if (declared != null)
            {
                return declared;
            }

            // UTF-8 evidence outranks a declaration, and a declaration outranks the statistical
            // guess.
            return DetectLegacyEncoding(data, Math.Min(count, DetectionSampleBytes));
        }

        public static bool IsUnicodeWithNullBytes(Encoding encoding)
        {
            // True for UTF-16 and UTF-32 encodings, in which ASCII characters are stored with zero
            // bytes.
            return encoding is UnicodeEncoding || encoding is UTF32Encoding;
        }

        private static Encoding DetectByteOrderMark(byte[] data, int count, out int preambleLength)
        {
            preambleLength = 0;

            if (count >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
            {
                preambleLength = 3;
                return Encoding.UTF8;
            }

            // The UTF-32 little-endian test must precede the UTF-16 one, because FF FE 00 00 also
            // begins with FF FE; swapped, it would report UTF-16 with a 2-byte preamble.
            if (count >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x00 && data[3] == 0x00)
            {
                preambleLength = 4;
                return Encoding.UTF32;
            }

            if (count >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0xFE && data[3] == 0xFF)
            {
                preambleLength = 4;
                return new UTF32Encoding(bigEndian: true, byteOrderMark: true);
            }

            if (count >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                preambleLength = 2;
                return Encoding.Unicode;
            }

            if (count >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                preambleLength = 2;
                return Encoding.BigEndianUnicode;
            }

            return null;
        }

        /// <summary>
        /// Decodes each multibyte sequence by hand. Lead bytes 80–C1 and F5–FF are invalid at once.
        /// Sequences with a bad continuation byte, an overlong form, a value above 10FFFF or a
        /// surrogate also count as invalid and advance one byte, so the next byte is tried as a
        /// lead.
        /// </summary>
        private static bool IsMostlyUtf8(byte[] data, int count)
        {
            int multiByteSequences = 0;
            int invalidSequences = 0;
            int i = 0;
            while (i < count)
            {
                byte lead = data[i];
                if (lead < 0x80)
                {
                    i++;
                    continue;
                }

                int length;
                int minimal;
                if (lead >= 0xC2 && lead <= 0xDF) { length = 2; minimal = 0x80; }
                else if (lead >= 0xE0 && lead <= 0xEF) { length = 3; minimal = 0x800; }
                else if (lead >= 0xF0 && lead <= 0xF4) { length = 4; minimal = 0x10000; }
                else { invalidSequences++; i++; continue; }

                if (i + length > count)
                {
                    break; // truncated tail of a large sample is not decisive
                }

                // Keeps the payload bits of the lead byte: 0x7F >> 2 = 0x1F for two bytes, 0x0F
                // for three, 0x07 for four.
                int value = lead & (0x7F >> length);
                bool continuationsValid = true;
                for (int j = 1; j < length; j++)
                {
                    byte continuation = data[i + j];
                    if ((continuation & 0xC0) != 0x80)
                    {
                        continuationsValid = false;
                        break;
                    }
                    value = (value << 6) | (continuation & 0x3F);
                }

                // E0 80 80 decodes to 0, below the 0x800 minimum for three bytes, so it is
                // overlong and counted invalid; ED A0 80 gives D800, a surrogate, and is rejected
                // too.
                if (continuationsValid && value >= minimal && value <= 0x10FFFF && (value < 0xD800 || value > 0xDFFF))
                {
                    multiByteSequences++;
                    i += length;
                }
                else
                {
                    invalidSequences++;
                    i++;
                }
            }

            // Accepts a buffer with no invalid sequences, or at least four valid multibyte
            // sequences with at most one invalid per twenty: 40 valid with 2 invalid passes, 40
            // with 3 fails.
            return invalidSequences == 0 || (multiByteSequences >= 4 && invalidSequences * 20 <= multiByteSequences);
        }

        private static Encoding FindDeclaredEncoding(byte[] data, int count)
        {
            // ASCII decoding turns every non-ASCII byte into '?', which the name pattern cannot
            // match, so only declarations written in ASCII are found.
            string head = Encoding.ASCII.GetString(data, 0, Math.Min(count, DeclarationSampleBytes));
            var match = DeclaredCharsetRegex.Match(head);
            if (!match.Success)
            {
                return null;
            }

            try
            {
                var encoding = Encoding.GetEncoding(match.Groups[1].Value);
                // A declared Unicode encoding returns null, so detection falls through to the
                // statistical guess. An unknown name makes GetEncoding throw ArgumentException,
                // which also yields null.
                if (encoding is UTF8Encoding || encoding is UnicodeEncoding || encoding is UTF32Encoding)
                {
                    return null;
                }

                return Normalize(encoding.CodePage);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static Encoding DetectLegacyEncoding(byte[] data, int count)
        {
            UtfUnknown.DetectionDetail detected = null;
            try
            {
                // Any exception from the detector leaves detected null, which is handled like no
                // result.
                detected = UtfUnknown.CharsetDetector.DetectFromBytes(data, 0, count).Detected;
            }
            catch (Exception)
            {
                // charset detection is a best-effort heuristic; fall through to the default
            }

            var candidate = detected?.Encoding;
            if (candidate != null)
            {
                int codePage = candidate.CodePage;
                // A CJK guess is accepted at 0.3 confidence or more.
                if (IsCjkCodePage(codePage) && detected.Confidence >= MinCjkConfidence)
                {
                    return Normalize(codePage);
                }

                float minimumConfidence = IsCentralEuropeanCodePage(codePage)
                    ? MinCentralEuropeanConfidence
                    : MinSingleByteConfidence;
                // Guesses of 1252, 28591, 28605 or 20127 are never taken here and go to the
                // fallback chain instead. Other single-byte pages need 0.5, or 0.8 for 1250 and
                // 28592. A CJK guess below 0.3 is excluded here as well.
                if (!IsCjkCodePage(codePage) && !IsLatinCodePage(codePage) && detected.Confidence >= minimumConfidence)
                {
                    return Normalize(codePage);
                }
            }

            // Null off Windows, when the ANSI page is 65001, or when lookup fails; an ANSI page of
            // 1252 is skipped because the final fallback returns it anyway.
            var windowsAnsi = GetWindowsAnsiEncoding();
            if (windowsAnsi != null && windowsAnsi.CodePage != Windows1252)
            {
                if (IsCjkCodePage(windowsAnsi.CodePage))
                {
                    // A CJK ANSI page is used only when the detector offered no encoding at all
                    // and the sample decodes with no errors.
                    if (candidate == null && DecodesWithoutErrors(data, count, windowsAnsi.CodePage))
                    {
                        return windowsAnsi;
                    }
                }
                else
                {
                    string decoded = windowsAnsi.GetString(data, 0, count);
                    // A single-byte ANSI page is rejected when decoding with it mixes Latin and
                    // non-Latin letters inside words.
                    if (!MixesScriptsWithinWords(decoded))
                    {
                        return windowsAnsi;
                    }
                }
            }

            return Encoding.GetEncoding(Windows1252);
        }

        private static Encoding Normalize(int codePage)
        {
            switch (codePage)
            {
                case 936:      // GB2312/GBK/GB18030 -> widest Chinese encoding
                case 20936:
                case 51936:
                    // Every GB-family page maps to 54936, and 28591 maps to 1252; other pages are
                    // returned unchanged.
                    return Encoding.GetEncoding(54936);
                case 28591:    // Latin-1 -> Windows-1252
                    return Encoding.GetEncoding(Windows1252);
                default:
                    return Encoding.GetEncoding(codePage);
            }
        }

        private static bool IsCjkCodePage(int codePage)
        {
            switch (codePage)
            {
                case 932:  // Shift-JIS
                case 936:  // GB2312 / GBK
                case 949:  // Korean
                case 950:  // Big5
                case 20932:
                case 20936:
                case 50220:
                case 50221:
                case 50222:
                case 50225:
                case 51932:
                case 51936:
                case 51949:
                case 52936:
                case 54936:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsCentralEuropeanCodePage(int codePage)
        {
            return codePage == 1250 || codePage == 28592;
        }

        private static bool IsLatinCodePage(int codePage)
        {
            return codePage == 1252 || codePage == 28591 || codePage == 28605 || codePage == 20127;
        }

        private static bool DecodesWithoutErrors(byte[] data, int count, int codePage)
        {
            try
            {
                // The final byte may be the truncated tail of a large sample.
                var encoding = Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                // Stops one byte short because the sample may split a multibyte character. With
                // ExceptionFallback any invalid byte throws and yields false; a count of zero or
                // one decodes nothing and yields true.
                encoding.GetString(data, 0, Math.Max(0, count - 1));
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least a third of the non-ASCII letters sit next to a letter of
        /// the other script (Latin versus non-Latin), which suggests the text was decoded with
        /// the wrong single-byte code page.
        /// </summary>
        private static bool MixesScriptsWithinWords(string text)
        {
            int letters = 0;
            int mixed = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Only non-ASCII letters are counted, but ASCII letters still serve as neighbours.
                // In "aбc" the б has Latin neighbours, giving letters 1 and mixed 1, so the result
                // is true. Text with no non-ASCII letters returns false.
                if (c < 0x80 || !char.IsLetter(c))
                {
                    continue;
                }

                letters++;
                // Since only non-ASCII letters reach this line, "Latin" means U+0080 to U+024F.
                bool latin = c <= 0x24F;
                if ((i > 0 && IsLetterOfOtherScript(text[i - 1], latin))
                    || (i + 1 < text.Length && IsLetterOfOtherScript(text[i + 1], latin)))
                {
                    mixed++;
                }
            }

            return letters > 0 && mixed * 3 >= letters;
        }

        private static bool IsLetterOfOtherScript(char c, bool currentIsLatin)
        {
            return char.IsLetter(c) && (c <= 0x24F) != currentIsLatin;
        }

        private static Encoding GetWindowsAnsiEncoding()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return null;
            }

            try
            {
                // GetACP returns the system's ANSI code page. Zero and 65001 (UTF-8) are treated
                // as having no usable page.
                int ansiCodePage = GetACP();
                return ansiCodePage > 0 && ansiCodePage != 65001 ? Encoding.GetEncoding(ansiCodePage) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        [DllImport("kernel32.dll")]
        private static extern int GetACP();
    }
}
