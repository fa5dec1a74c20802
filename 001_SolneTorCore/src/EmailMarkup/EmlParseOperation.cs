/*
 * Turns raw EML bytes into an EmlParseResult. Execute rejects empty input and loads the message
 * with MimeKit, then decodes each attachment part into a byte array and keeps the first value of
 * each header name. It copies the subject, addresses, date and both bodies, with empty strings
 * where MimeKit gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.EmailMarkup;

#pragma warning disable CA1024, CA1307, CA1031
public static class EmlParseOperation
{
    public static EmlParseResult Execute(FileInput input)
    {
        if (input == null || input.Content == null || input.Content.Length == 0)
        {
            throw new SolneTorException(ErrorCodes.EmailInvalidEml, "EML bytes are required.");
        }

        MimeMessage message;
        // Any exception from loading is rethrown with the EmailInvalidEml code, not only MimeKit
        // format errors, and the original is kept as the inner exception.
        try
        {
            using var stream = new MemoryStream(input.Content);
            message = MimeMessage.Load(stream);
        }
        catch (Exception ex)
        {
            throw new SolneTorException(ErrorCodes.EmailInvalidEml, "MIME parsing failed: " + ex.Message, ex);
        }

        using (message)
        {
            var attachments = new List<EmlAttachment>();
            foreach (var attachment in message.Attachments)
            {
                // Entries that are not a MimePart, or that have no content, are left out of the
                // result. DecodeTo undoes the transfer encoding, so the stored bytes are the
                // decoded file body.
                if (attachment is MimePart part && part.Content != null)
                {
                    using var ms = new MemoryStream();
                    part.Content.DecodeTo(ms);
                    attachments.Add(new EmlAttachment(
                        part.FileName ?? "attachment.bin",
                        ms.ToArray(),
                        part.ContentType?.MimeType ?? "application/octet-stream"));
                }
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in message.Headers)
            {
                // Only the first occurrence of each header name is kept, compared without case: of
                // two Received headers, the second is dropped.
                if (!headers.ContainsKey(header.Field))
                {
                    headers[header.Field] = header.Value;
                }
            }

            return new EmlParseResult(
                message.Subject ?? string.Empty,
                message.From?.ToString() ?? string.Empty,
                message.To.Select(a => a.ToString()).ToList(),
                message.Cc.Select(a => a.ToString()).ToList(),
                message.Date,
                message.TextBody ?? string.Empty,
                message.HtmlBody ?? string.Empty,
                attachments,
                headers);
        }
    }
}
#pragma warning restore CA1024, CA1307, CA1031
