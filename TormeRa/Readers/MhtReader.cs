/*
 * Pulls the visible text out of saved web archives in MHT or MHTML form. ReadText first parses the
 * file with MimeKit and walks its parts recursively, keeping text/html and text/plain parts and
 * stripping markup from the HTML ones. If that throws or finds no text, ReadWithManualDecoding
 * splits the raw file on its MIME boundary and decodes each text part by its declared charset and
 * transfer encoding. Only a failure in this second pass is logged, and in that case the result is
 * null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace TormeRa.Readers
{
    public class MhtReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        /// <summary>
        /// GBK, GB2312, Big5 and the other code pages that saved pages declare are only available
        /// once the code-page provider is registered.
        /// </summary>
        static MhtReader()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public MhtReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            return fileExtension.Equals("mht", StringComparison.OrdinalIgnoreCase) ||
                   fileExtension.Equals("mhtml", StringComparison.OrdinalIgnoreCase);
        }

        private static readonly Regex ScriptStyleRegex = new Regex(
            "<(script|style)[^>]*>.*?</\\1>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        
        private static readonly Regex HtmlTagRegex = new Regex(
            "<[^>]+>",
            RegexOptions.Compiled);

        public string ReadText(string filePath)
        {
            // Primary path: MimeKit's own decoder. Handles both MHTML (multipart) and
            // plain-text-with-MHT-extension files. We fall back if it fails or yields no text.
            try
            {
                var message = MimeMessage.Load(filePath);
                var sb = new StringBuilder();
                ExtractText(message.Body, sb);

                if (sb.Length > 0)
                {
                    return sb.ToString();
                }
            }
            catch (Exception)
            {
                // Fall through to manual decoding below.
            }

            // Fallback: MHT/MHTML may be encoded in non-UTF-8 (e.g. GB18030/GBK for Chinese),
            // so we re-decode each MIME part's raw bytes using the charset declared in the
            // part's Content-Type header.
            try
            {
                return ReadWithManualDecoding(filePath);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Recurses through multipart containers in document order. Entities that are neither
        /// TextPart nor Multipart, and text parts of other subtypes, add nothing.
        /// </summary>
        private void ExtractText(MimeEntity entity, StringBuilder sb)
        {
            if (entity is TextPart textPart)
            {
                // Only extract text and html parts
                if (!textPart.ContentType.IsMimeType("text", "html") &&
                    !textPart.ContentType.IsMimeType("text", "plain"))
                    return;

                string rawText = GetDecodedText(textPart);
                if (!string.IsNullOrEmpty(rawText))
                {
                    if (textPart.IsHtml)
                    {
                        rawText = StripHtml(rawText);
                    }
                    sb.AppendLine(rawText);
                }
            }
            else if (entity is Multipart multipart)
            {
                foreach (var subPart in multipart)
                {
                    ExtractText(subPart, sb);
                }
            }
        }

        /// <summary>
        /// Tries MimeKit's charset-aware Text first. If that throws, is empty or contains U+FFFD,
        /// the decoded content bytes are retried as UTF-8. If both attempts fail, the first result
        /// is returned, which may be null or still contain replacement characters.
        /// </summary>
        private string GetDecodedText(TextPart textPart)
        {
            string primary = null;
            try
            {
                primary = textPart.Text;
            }
            catch {}

            if (!string.IsNullOrEmpty(primary) && !HasDecodingErrors(primary))
            {
                return primary;
            }

            // Fallback: Read raw bytes and decode them as UTF-8
            try
            {
                using (var stream = textPart.Content.Open())
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    byte[] bytes = ms.ToArray();

                    string manual = Encoding.UTF8.GetString(bytes);
                    if (!HasDecodingErrors(manual))
                    {
                        return manual;
                    }
                }
            }
            catch {}

            return primary;
        }

        private static bool HasDecodingErrors(string text)
        {
            // Empty text counts as an error, so an empty Text result always triggers the UTF-8
            // retry.
            if (string.IsNullOrEmpty(text)) return true;
            return text.IndexOf('\uFFFD') >= 0;
        }

        private static string StripHtml(string html)
        {
            string noScript = ScriptStyleRegex.Replace(html, " ");
            string noTags = HtmlTagRegex.Replace(noScript, " ");
            noTags = WebUtility.HtmlDecode(noTags);
            return noTags;
        }

        private string ReadWithManualDecoding(string filePath)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            // Code page 28591 (ISO-8859-1) maps each byte to one char of the same value. The file
            // can therefore be searched as text, and rawEncoding.GetBytes on any slice gives back
            // the original bytes for re-decoding in the part's own charset.
            var rawEncoding = Encoding.GetEncoding(28591);
            string raw = rawEncoding.GetString(bytes);

            // The boundary tells us where MIME parts is split.
            string boundary = ExtractBoundary(raw);
            // ExtractBoundary takes the first "boundary=" anywhere in the file. When there is
            // none, the whole file, headers included, is decoded as quoted-printable UTF-8.
            if (boundary == null)
            {
                // Not a multipart message: treat the whole file as a single body decoded as UTF-8.
                return DecodeQuotedPrintableBytes(raw, Encoding.UTF8);
            }

            var sb = new StringBuilder();
            // The piece before the first boundary holds the outer headers and passes through the
            // same Content-Type filter as every part.
            var parts = raw.Split(new[] { "--" + boundary }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                // Skip the terminal boundary "--" marker.
                if (part.TrimStart().StartsWith("--")) continue;

                string contentType = ExtractHeader(part, "Content-Type");
                if (contentType == null) continue;

                var ctLower = contentType.ToLower();
                if (!ctLower.Contains("text/html") && !ctLower.Contains("text/plain"))
                    continue;

                var charset = ExtractCharset(contentType);
                string transferEnc = ExtractHeader(part, "Content-Transfer-Encoding");

                // Body starts after headers (after blank line)
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd == -1) headerEnd = part.IndexOf("\n\n");
                if (headerEnd == -1) continue;

                int bodyStart = part.IndexOf("\r\n\r\n") != -1 ? headerEnd + 4 : headerEnd + 2;

                string bodyText = part.Substring(bodyStart);
                string decoded;

                // The transfer encoding is compared trimmed and lowercased. Anything other than
                // quoted-printable or base64, including a missing header, is decoded from the raw
                // bytes directly.
                if (transferEnc != null && transferEnc.Trim().ToLower() == "quoted-printable")
                
                {
                    decoded = DecodeQuotedPrintableBytes(bodyText, charset);
                }
                else if (transferEnc != null && transferEnc.Trim().ToLower() == "base64")
                {
                    try
                    {
                        // Line breaks are removed before decoding; a body that still is not valid
                        // base64 skips only this part.
                        byte[] decodedBytes = Convert.FromBase64String(bodyText.Replace("\r\n", "").Replace("\n", ""));
                        decoded = charset.GetString(decodedBytes);
                    }
                    catch { continue; }
                }
                else
                {
                    // Round-trips the slice to its original bytes through the one-byte encoding,
                    // then decodes them with the part's charset.
                    decoded = charset.GetString(rawEncoding.GetBytes(bodyText));
                }

                if (ctLower.Contains("text/html"))
                {
                    decoded = StripHtml(decoded);
                }

                sb.AppendLine(decoded);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static string ExtractBoundary(string raw)
        {
            var match = Regex.Match(raw, @"boundary=""?([^""\r\n;]+)""?", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static string ExtractHeader(string part, string headerName)
        {
            // The lazy value runs to the first line break that is not followed by a space or tab.
            // A folded header such as "text/html;\r\n\tcharset=gbk" is therefore returned whole,
            // and ExtractCharset still sees the charset.
            var match = Regex.Match(
                part,
                @"(?:^|\n)" + Regex.Escape(headerName) + @":\s*(.+?)(?:\r?\n(?![ \t])|$)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static Encoding ExtractCharset(string contentType)
        {
            // Quotes around the name are optional; a missing charset, or a name the runtime cannot
            // resolve, falls back to UTF-8.
            var match = Regex.Match(contentType, @"charset=""?([^""\s;]+)""?", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                try
                {
                    return Encoding.GetEncoding(match.Groups[1].Value.Trim());
                }
                catch {}
            }
            return Encoding.UTF8;
        }

        /// <summary>
        /// Builds bytes rather than chars. Soft line breaks are dropped, "=XX" becomes one byte,
        /// and every other char is cast to a byte, which keeps its value because the input comes
        /// from the one-byte decoding. For example, "=E4=BD=A0" yields three bytes that UTF-8 turns
        /// into one character. An "=" not followed by two hex digits is kept literally.
        /// </summary>
        private static string DecodeQuotedPrintableBytes(string input, Encoding charset)
        {
            var byteList = new System.Collections.Generic.List<byte>();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                // Handle soft line-break: "=" immediately followed by CRLF or LF
                if (c == '=' && i + 1 < input.Length)
                {
                    if (input[i + 1] == '\r' && i + 2 < input.Length && input[i + 2] == '\n')
                    {
                        i += 2; // skip "=\r\n"
                        continue;
                    }
                    if (input[i + 1] == '\n')
                    {
                        i += 1; // skip "=\n"
                        continue;
                    }
                    // Hex-encoded byte: "=XX"
                    if (i + 2 < input.Length && IsHexDigit(input[i + 1]) && IsHexDigit(input[i + 2]))
                    {
                        byteList.Add((byte)((HexVal(input[i + 1]) << 4) | HexVal(input[i + 2])));
                        i += 2;
                        continue;
                    }
                }

                byteList.Add((byte)c);
            }

            return charset.GetString(byteList.ToArray());
        }

        private static bool IsHexDigit(char c) =>
            (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');

        /// <summary>
        /// Assumes IsHexDigit already passed: 'B' gives 11 and 'f' gives 15, so "=E4" becomes (14
        /// &lt;&lt; 4) | 4 = 228.
        /// </summary>
        private static int HexVal(char c) =>
            c >= '0' && c <= '9' ? c - '0' :
            c >= 'A' && c <= 'F' ? c - 'A' + 10 :
            c - 'a' + 10;
    }
}
