using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

internal static class TemplateTokenGrammar
{
    /// <summary>
    /// The triple-brace alternative comes first so that a "{{{ x }}}" token takes all three closing
    /// braces; the lazy group stops at the first closing pair it can.
    /// </summary>
    public static readonly Regex TokenPattern = new Regex(@"\{\{\{\s*(.+?)\s*\}\}\}|\{\{\s*(.+?)\s*\}\}", RegexOptions.Compiled);
    private static readonly Regex ImageAttrPattern = new Regex(@"(\w+)=(?:""([^""]*)""|'([^']*)')", RegexOptions.Compiled);
    private const string DefaultImageWidth = "50mm";

    /// <summary>
    /// Checks run in a fixed order. Keywords and "image " come before the colon split, so "#each
    /// items" never becomes a field, and aggregates are tried before a colon could cut them apart.
    /// </summary>
    public static ParsedToken Classify(string raw, string inner)
    {
        // try block keywords first — they have priority since path may also be present
        if (StartsWithKeyword(inner, "#each"))
        {
            return new ParsedToken(TemplateTokenKind.EachOpen, raw, RequirePathArg(inner, "#each"), null, null, null, null);
        }

        if (inner == "/each")
        {
            return new ParsedToken(TemplateTokenKind.EachClose, raw, null, null, null, null, null);
        }

        if (StartsWithKeyword(inner, "#if"))
        {
            return new ParsedToken(TemplateTokenKind.IfOpen, raw, RequirePathArg(inner, "#if"), null, null, null, null);
        }

        if (inner == "/if")
        {
            return new ParsedToken(TemplateTokenKind.IfClose, raw, null, null, null, null, null);
        }

        if (StartsWithKeyword(inner, "#unless"))
        {
            return new ParsedToken(TemplateTokenKind.UnlessOpen, raw, RequirePathArg(inner, "#unless"), null, null, null, null);
        }

        if (inner == "/unless")
        {
            return new ParsedToken(TemplateTokenKind.UnlessClose, raw, null, null, null, null, null);
        }

        // A bare "else" token is rejected here instead of being read as a field path.
        if (string.Equals(inner, "else", StringComparison.OrdinalIgnoreCase))
        {
            throw new SolneTorException(ErrorCodes.TemplateSyntaxError, Messages.TemplateElseDeferred);
        }

        if (inner.StartsWith("image ", StringComparison.Ordinal))
        {
            return ClassifyImage(raw, inner);
        }

        if (AggregateHelper.TryParse(inner, out var aggDetails, out var aggPath, out var aggKey))
        {
            return new ParsedToken(TemplateTokenKind.Aggregate, raw, aggPath, aggKey, null, null, aggDetails);
        }

        // Only the first colon splits the token, so a format such as "HH:mm" keeps its later
        // colons. Example: "date:HH:mm" gives path "date" and format "HH:mm".
        var colonIndex = inner.IndexOf(':');
        var pathPart = colonIndex < 0 ? inner : inner.Substring(0, colonIndex);
        var formatPart = colonIndex < 0 ? null : inner.Substring(colonIndex + 1);

        if (string.IsNullOrWhiteSpace(pathPart))
        {
            throw new SolneTorException(ErrorCodes.TemplateSyntaxError, $"Unrecognized template token `{{{{ {inner} }}}}`.");
        }

        return new ParsedToken(TemplateTokenKind.Field, raw, pathPart.Trim(), formatPart, null, null, null);
    }

    /// <summary>
    /// A trailing space is required so that a path like "#iffy" or "#eachItem" is not taken as a
    /// keyword.
    /// </summary>
    private static bool StartsWithKeyword(string inner, string keyword)
        => inner == keyword || inner.StartsWith(keyword + " ", StringComparison.Ordinal);

    private static string RequirePathArg(string inner, string keyword)
    {
        var path = inner.Length > keyword.Length ? inner.Substring(keyword.Length).Trim() : string.Empty;
        if (path.Length == 0)
        {
            throw new SolneTorException(ErrorCodes.TemplateSyntaxError, $"Template `{{{{ {inner} }}}}` is missing a path argument after `{keyword}`.");
        }

        return path;
    }

    private static ParsedToken ClassifyImage(string raw, string inner)
    {
        // The path runs up to the first space. Everything after it is read as key=value
        // attributes, and text that does not match is dropped.
        var rest = inner.Substring("image ".Length);
        var firstSpace = rest.IndexOf(' ');
        var path = (firstSpace < 0 ? rest : rest.Substring(0, firstSpace)).Trim();
        var attrText = firstSpace < 0 ? string.Empty : rest.Substring(firstSpace + 1);

        if (path.Length == 0)
        {
            throw new SolneTorException(ErrorCodes.TemplateSyntaxError, $"Template `{{{{ {inner} }}}}` is missing an image path.");
        }

        var attrs = new Dictionary<string, string>();
        foreach (Match match in ImageAttrPattern.Matches(attrText))
        {
            // The value comes from whichever quoted group matched. If a key repeats, the last one
            // wins.
            attrs[match.Groups[1].Value] = (match.Groups[2].Success ? match.Groups[2] : match.Groups[3]).Value;
        }

        // With neither size given, the default width applies and the height follows the image's
        // aspect ratio (ImageTokenRenderer.ComputeExtents).
        if (!attrs.ContainsKey("width") && !attrs.ContainsKey("height"))
        {
            attrs["width"] = DefaultImageWidth;
        }

        return new ParsedToken(TemplateTokenKind.Image, raw, null, null, path, attrs, null);
    }
}
