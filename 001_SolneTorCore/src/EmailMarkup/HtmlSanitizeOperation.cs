/*
 * Removes unlisted or unsafe markup from an HTML string. Execute parses it with HtmlAgilityPack
 * and hands the root to SanitizeChildren, which walks the tree recursively: it deletes comments,
 * replaces html and body wrappers with their children, and removes elements outside the allowlist
 * together with everything inside them. Elements that remain go through SanitizeAttributes, which
 * drops unlisted attributes and sends href and src values to IsDangerousUri. That check normalizes
 * the value with NormalizeUri and DecodeNumericReference, then tests it against script and data
 * schemes through HasScheme. The remaining tree is serialized back as the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.EmailMarkup;

#pragma warning disable CA1024, CA1031
public static class HtmlSanitizeOperation
{
    public static readonly IReadOnlyList<string> DefaultAllowedTags = new[]
    {
        "p", "br", "strong", "b", "em", "i", "u", "s", "strike", "code", "pre",
        "ul", "ol", "li", "blockquote", "hr",
        "h1", "h2", "h3", "h4", "h5", "h6",
        "a", "table", "thead", "tbody", "tfoot", "tr", "th", "td",
        "div", "img", "span",
    };

    public static readonly IReadOnlyList<string> DefaultAllowedAttributes = new[]
    {
        "href", "src", "alt", "title", "class",
    };

    /// <summary>
    /// These are checked before the allowlist, so they are removed even when a caller's AllowedTags
    /// lists them.
    /// </summary>
    private static readonly HashSet<string> AlwaysStrippedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "iframe", "object", "embed",
    };

    private static readonly HashSet<string> UnwrappedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "html", "body",
    };

    private static readonly string[] ScriptSchemes =
    {
        "javascript", "vbscript",
    };

    // Numeric character references as browsers read them: the semicolon is optional and any
    // number of leading zeros is allowed.
    private static readonly Regex NumericReference = new(@"&#(?:[xX]([0-9a-fA-F]+)|([0-9]+));?", RegexOptions.Compiled);

    public static HtmlSanitizeResult Execute(string html, HtmlSanitizeOptions options = null)
    {
        if (html == null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "HTML is required.");
        }

        options ??= new HtmlSanitizeOptions(null, null, true, false);

        // A null list in the options falls back to the matching default. Both sets compare names
        // without case, so P and HREF match p and href.
        var allowedTags = new HashSet<string>(options.AllowedTags ?? DefaultAllowedTags, StringComparer.OrdinalIgnoreCase);
        var allowedAttributes = new HashSet<string>(options.AllowedAttributes ?? DefaultAllowedAttributes, StringComparer.OrdinalIgnoreCase);

        var document = new HtmlDocument();
        document.LoadHtml(html);

        if (document.DocumentNode != null)
        {
            SanitizeChildren(document.DocumentNode, allowedTags, allowedAttributes, options.AllowLinks, options.AllowDataImageSrc);
        }

        var output = document.DocumentNode?.InnerHtml ?? string.Empty;
        return new HtmlSanitizeResult(output);
    }

    private static void SanitizeChildren(HtmlNode parent, HashSet<string> allowedTags, HashSet<string> allowedAttributes, bool allowLinks, bool allowDataImageSrc)
    {
        var children = parent.ChildNodes.ToList(); // snapshot to avoid enumeration issues while mutating
        foreach (var child in children)
        {
            if (child.NodeType == HtmlNodeType.Comment)
            {
                child.Remove();
                continue;
            }

            // Text and other non-element nodes are left as they are.
            if (child.NodeType != HtmlNodeType.Element)
            {
                continue;
            }

            // The wrapper's children are sanitized first and then moved, in order, to the
            // wrapper's place directly under parent. This loop runs over the earlier snapshot, so
            // it does not visit them again.
            if (UnwrappedTags.Contains(child.Name))
            {
                SanitizeChildren(child, allowedTags, allowedAttributes, allowLinks, allowDataImageSrc);
                var grandchildren = child.ChildNodes.ToList();
                foreach (var grandchild in grandchildren)
                {
                    parent.InsertBefore(grandchild, child);
                }
                child.Remove();
                continue;
            }

            // Remove drops the whole subtree, so any text inside a removed element is lost as
            // well.
            if (AlwaysStrippedTags.Contains(child.Name) || !allowedTags.Contains(child.Name))
            {
                child.Remove();
                continue;
            }

            SanitizeAttributes(child, allowedAttributes, allowLinks, allowDataImageSrc);
            SanitizeChildren(child, allowedTags, allowedAttributes, allowLinks, allowDataImageSrc);
        }
    }

    private static void SanitizeAttributes(HtmlNode node, HashSet<string> allowedAttributes, bool allowLinks, bool allowDataImageSrc)
    {
        var attributes = node.Attributes.ToList();
        foreach (var attribute in attributes)
        {
            if (!allowedAttributes.Contains(attribute.Name))
            {
                node.Attributes.Remove(attribute);
                continue;
            }

            // With links disabled, every href is dropped before any scheme check.
            if (!allowLinks && string.Equals(attribute.Name, "href", StringComparison.OrdinalIgnoreCase))
            {
                node.Attributes.Remove(attribute);
                continue;
            }

            if (string.Equals(attribute.Name, "href", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(attribute.Name, "src", StringComparison.OrdinalIgnoreCase))
            {
                // The data exception covers only src on img; an href, or a src on any other tag,
                // is checked strictly.
                var dataImageException = allowDataImageSrc &&
                    string.Equals(node.Name, "img", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(attribute.Name, "src", StringComparison.OrdinalIgnoreCase);
                if (IsDangerousUri(attribute.Value, dataImageException))
                {
                    node.Attributes.Remove(attribute);
                }
            }
        }
    }

    private static bool IsDangerousUri(string value, bool allowDataImageException)
    {
        // Blank values count as harmless and are kept.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Decode entities and drop whitespace and control characters that browsers ignore inside a scheme.
        var cleaned = NormalizeUri(value);

        foreach (var scheme in ScriptSchemes)
        {
            // Checked on the normalized value, so "java script:" or "&#106;avascript:" are still
            // caught.
            if (HasScheme(cleaned, scheme))
            {
                return true;
            }
        }

        // Any data:image/ type except svg passes when the exception applies. For example,
        // "data:image/png;base64,..." is kept, while "data:image/svg+xml,..." and
        // "data:text/html,..." are dropped.
        if (HasScheme(cleaned, "data"))
        {
            // Permit data: only for inline images in allowed src attributes; everything else is dropped.
            var isImage = allowDataImageException &&
                cleaned.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) &&
                !cleaned.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase);
            return !isImage;
        }

        return false;
    }

    private static string NormalizeUri(string value)
    {
        // Numeric references are decoded first, then named entities by DeEntitize. Characters up
        // to space, and DEL, are then removed, so "&#0000106avascript:" and "java\tscript:" both
        // become "javascript:".
        var decoded = HtmlEntity.DeEntitize(NumericReference.Replace(value, DecodeNumericReference)) ?? value;
        var builder = new StringBuilder(decoded.Length);
        foreach (var c in decoded)
        {
            if (c > ' ' && c != '\u007f')
            {
                builder.Append(c);
            }
        }

        return builder.ToString();
    }

    private static string DecodeNumericReference(Match match)
    {
        var isHex = match.Groups[1].Success;
        // Leading zeros are trimmed before the length check, so padding cannot push a valid number
        // past eight digits. All zeros becomes "0", which yields U+FFFD, as do more than eight
        // digits and surrogate values. Example: "&#x6A;" gives "j".
        var digits = (isHex ? match.Groups[1].Value : match.Groups[2].Value).TrimStart('0');
        // A value past the last code point reads as U+FFFD, as it does in a browser.
        return digits.Length <= 8 && int.TryParse(digits.Length == 0 ? "0" : digits, isHex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            && code > 0 && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF)
            ? char.ConvertFromUtf32(code)
            : "\uFFFD";
    }

    private static bool HasScheme(string value, string scheme)
    {
        // The value must be longer than the scheme, and the next character must be ':' or '&'. So
        // "datafoo:" and a bare "data" do not match, while "data:..." does.
        return value.Length > scheme.Length &&
            value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) &&
            (value[scheme.Length] == ':' || value[scheme.Length] == '&');
    }
}
#pragma warning restore CA1024, CA1031
