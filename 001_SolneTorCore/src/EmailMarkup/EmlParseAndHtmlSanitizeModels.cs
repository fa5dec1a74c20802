/*
 * Immutable records that carry the fields of a parsed EML message and the options and output of
 * HTML sanitizing; they hold data only.
 */
using System;
using System.Collections.Generic;
using MimeKit;

namespace SolneTor.Core.EmailMarkup
{
/// <summary>
/// Content is a byte array, so record equality compares array references, not bytes.
/// </summary>
public sealed record EmlAttachment(string FileName, byte[] Content, string ContentType);

public sealed record EmlParseResult(
    string Subject,
    string From,
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    DateTimeOffset Date,
    string BodyText,
    string? BodyHtml,
    IReadOnlyList<EmlAttachment> Attachments,
    IReadOnlyDictionary<string, string> Headers);
}

namespace SolneTor.Core.EmailMarkup
{
    public sealed record HtmlSanitizeOptions(
        IReadOnlyList<string>? AllowedTags = null,
        IReadOnlyList<string>? AllowedAttributes = null,
        bool AllowLinks = true,
        bool AllowDataImageSrc = false);

    public sealed record HtmlSanitizeResult(string Html);
}
