using System;
using System.Linq;
using mf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Scaffolding.Internal;

namespace SolneTor.Core.Scaffolding
{
/// <summary>
/// Produces a structured HTML scaffold for designers, keeping variable bindings on fields.
/// Never writes a file.
/// </summary>
public static class TemplateScaffoldOperation
{
/// <summary>
/// Build a scaffold from the bound table's fields and scaffold options.
/// </summary>
/// <param name="boundTable">Bound-table alias emitted on each field token.</param>
/// <param name="options">Scaffold options (style, title).</param>
/// <param name="fields">Bound-table field schema (logical names + display labels).</param>
/// <param name="lineItemsChildFields">
/// Optional resolved LineItems child-table field schema. When null, scaffolding falls back to a static line-items
/// table for Invoice / Quote styles. When supplied, <see cref="TemplateScaffoldResult.LineItemsKnownTokenPaths"/> carries
/// the matching column names back to the caller.
/// </param>
public static TemplateScaffoldResult Execute (string boundTable, TemplateScaffoldOptions options, System.Collections.Generic.IReadOnlyList<ScaffoldField> fields, System.Collections.Generic.IReadOnlyList<ScaffoldField> lineItemsChildFields = null)
{
// Options and a non-blank bound table are required. A null field list is treated as empty.
if (options == null)
{
throw new SolneTorException (pj.C(), pj.dy());
}

if (string.IsNullOrWhiteSpace (boundTable))
{
throw new SolneTorException (pj.C(), pj.dZ());
}

// Style is trimmed and lower-cased before comparison; unknown styles throw here, before any
// building.
var style = NormalizeStyle(options.Style);
if (fields == null)
{
fields = Array.Empty<ScaffoldField>();
}

string html;
System.Collections.Generic.IReadOnlyList<string> lineItemsFields = Array.Empty<string>();
if (style == pj.DI()) {
html = HtmlScaffoldBuilder.BuildBlank (options.Title, boundTable, fields);
}
else if (style == pj.dz())
{
html = HtmlScaffoldBuilder.BuildLetter (options.Title, boundTable, fields);
}
else if (style == pj.EA() || style == pj.Ea()) {
var (builtHtml, childNames) =
HtmlScaffoldBuilder.BuildInvoiceOrQuote (options.Title, boundTable, fields, isQuote: style == pj.Ea(), lineItemsChildFields: lineItemsChildFields);
html = builtHtml;
if (lineItemsChildFields != null) {
// The relationship path goes first, ahead of the child column names, and only when child fields
// were supplied; otherwise the list stays empty.
lineItemsFields = new[] { boundTable + pj.EB() }.Concat(childNames).ToArray();
}
}
else
{
// Unreachable while NormalizeStyle accepts exactly the four styles handled above.
throw new InvalidOperationException(pj.Eb());
}

var fileName = style + pj.EC();
return new TemplateScaffoldResult (html, fileName, lineItemsFields);
}

private static string NormalizeStyle (string style)
{
var normalized = (style ?? string.Empty).Trim().ToLowerInvariant();
if (normalized != pj.DI() && normalized != pj.dz() && normalized != pj.EA() && normalized != pj.Ea())
{
throw new SolneTorException (pj.Ec(), pj.ED() + style + pj.cz());
}

return normalized;
}
}
}
