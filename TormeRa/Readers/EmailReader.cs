/*
 * Turns an .eml or .msg message into one plain-text block. ReadText picks the parser from the
 * path's ending, each parser gathers the header values, a body and the attachment names as
 * strings, and Compose writes them in a fixed order through AppendField. An exception from either
 * parser is caught in ReadText, logged with the path and returned as null.
 */
using System;
using System.Linq;
using System.Text;
using MimeKit;

namespace TormeRa.Readers
{
    /// <summary>
    /// Reads e-mail messages: .eml through MimeKit and Outlook .msg through MsgReader. The text is
    /// the subject, sender, recipients and date, then the body with its links cleaned
    /// (EmailLinkCleaner) and the names of the attachments.
    /// </summary>
    public class EmailReader : IFileReader
    {
        private readonly Action<string, string> _logError;

        public EmailReader(Action<string, string> logError)
        {
            _logError = logError;
        }

        public bool CanRead(string fileExtension)
        {
            // The comparison is exact, so it depends on the extension arriving lower-case and
            // without its dot.
            return fileExtension == "eml" || fileExtension == "msg";
        }

        public string ReadText(string filePath)
        {
            try
            {
                // Every path not ending in .msg, in any letter case, is parsed as .eml.
                return filePath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                    ? ReadMsg(filePath)
                    : ReadEml(filePath);
            }
            catch (Exception ex)
            {
                _logError?.Invoke(filePath, ex.Message);
                return null;
            }
        }

        private static string ReadEml(string filePath)
        {
            var message = MimeMessage.Load(filePath);
            // The text part wins; the HTML body is converted only when there is no text part.
            var body = message.TextBody ?? SearchResultExporter.HtmlToPlainText(message.HtmlBody);
            // A Date equal to DateTimeOffset.MinValue becomes null, so no Date line is written. An
            // attachment is named by its disposition file name, falling back to the content type's
            // name.
            return Compose(message.Subject, message.From.ToString(), message.To.ToString(), message.Cc.ToString(),
                message.Date == DateTimeOffset.MinValue ? null : message.Date.ToString("yyyy-MM-dd HH:mm"),
                body, message.Attachments.Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name));
        }

        private static string ReadMsg(string filePath)
        {
            // All values are read and composed before the message is disposed.
            using (var message = new MsgReader.Outlook.Storage.Message(filePath))
            {
                var body = message.BodyText ?? SearchResultExporter.HtmlToPlainText(message.BodyHtml);
                // With no sender both parts are null and the result is a single space, which
                // AppendField skips as blank. Only the Attachments entries of the
                // Storage.Attachment type are named.
                return Compose(message.Subject, message.Sender?.DisplayName + " " + message.Sender?.Email,
                    message.GetEmailRecipients(MsgReader.Outlook.RecipientType.To, false, false),
                    message.GetEmailRecipients(MsgReader.Outlook.RecipientType.Cc, false, false),
                    message.SentOn?.ToString("yyyy-MM-dd HH:mm"), body,
                    message.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>().Select(a => a.FileName));
            }
        }

        private static string Compose(string subject, string from, string to, string cc, string date, string body,
            System.Collections.Generic.IEnumerable<string> attachments)
        {
            var text = new StringBuilder();
            AppendField(text, "Subject", subject);
            AppendField(text, "From", from);
            AppendField(text, "To", to);
            AppendField(text, "Cc", cc);
            AppendField(text, "Date", date);
            // This blank line separates the header fields from the body; the final Trim removes it
            // when no field was written.
            text.AppendLine();
            text.AppendLine(EmailLinkCleaner.Clean(body ?? string.Empty));
            foreach (var name in attachments.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                AppendField(text, "Attachment", name);
            }

            return text.ToString().Trim();
        }

        private static void AppendField(StringBuilder text, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                text.Append(label).Append(": ").AppendLine(value.Trim());
            }
        }
    }
}
