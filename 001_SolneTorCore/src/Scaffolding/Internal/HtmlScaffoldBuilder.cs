/*
 * Builds HTML scaffold strings for three layouts (a blank form, a letter, and an invoice or quote)
 * from a bound table's field list, inserting a binding token for each chosen field. Each public
 * builder finds the primary-name field and appends headings, paragraphs and field lines to a
 * StringBuilder through small helpers. Address-like fields are found through fixed name lists.
 * Invoice or quote line items come either from a static table or from a child field list, and the
 * chosen child columns are also returned. Para, FieldLine and Heading escape their text before
 * adding the wrapping markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using mf;

namespace SolneTor.Core.Scaffolding.Internal
{
internal static class HtmlScaffoldBuilder
{
internal const string LineItemsAlias = "lineitems";
/// <summary>
/// BuildBlank tries these names in order when choosing supplemental fields, and AddressBlock looks
/// up the same six names one by one; each is matched case-insensitively against logical names.
/// </summary>
private static readonly string[] AddressFieldPriority = { 
pj.En(), pj.EO(), pj.Eo(), pj.EP(), pj.ER(), pj.Er() };
/// <summary>
/// Each hint is matched as a case-insensitive substring of a child field's logical name or display
/// label, and earlier hints win.
/// </summary>
private static readonly string[] QuantityFieldHints = { pj.eL(), pj.EY() };
private static readonly string[] PriceFieldHints = { pj.Ey(), pj.el(), pj.eM(), pj.em() };
/// <summary>
/// Emits a heading, then the primary-name line if there is one, then up to two more field lines
/// from SelectSupplemental; fields must not be null.
/// </summary>
public static string BuildBlank (string title, string boundTable, IReadOnlyList<ScaffoldField> fields)
{
var primaryName = FindPrimaryName(fields);
var supplementalFields = SelectSupplemental (fields, primaryName, count: 2);
var sb = new StringBuilder ();
// Only a null title falls back to the default text, so an empty string still produces an empty
// heading.
sb.Append (Heading (title ?? pj.Ed()));
if (primaryName != null)
{
sb.Append (FieldLine (primaryName.DisplayLabel, BoundToken (boundTable, primaryName.LogicalName)));
}

foreach (var field in supplementalFields)
{
sb.Append (FieldLine (field.DisplayLabel, BoundToken (boundTable, field.LogicalName)));
}

return sb.ToString ();
}

/// <summary>
/// Unlike BuildBlank, a blank or whitespace title drops the heading entirely. The greeting line
/// embeds the primary-name token only when such a field exists.
/// </summary>
public static string BuildLetter (string title, string boundTable, IReadOnlyList<ScaffoldField> fields)
{
var primaryName = FindPrimaryName(fields);
var sb = new StringBuilder ();
if (!string.IsNullOrWhiteSpace (title))
{
sb.Append (Heading (title));
}

sb.Append (Para (Token (pj.bQ(), pj.bp())));
sb.Append (EmptyPara ());
sb.Append (AddressBlock (boundTable, fields, primaryName));
sb.Append (EmptyPara ());
sb.Append (Para (primaryName != null ? pj.Ee() + BoundToken (boundTable, primaryName.LogicalName) + pj.EF() : pj.EE()));
sb.Append (EmptyPara ());
sb.Append (Para (pj.Ef()));
sb.Append (EmptyPara ());
sb.Append (Para (pj.EG()));
sb.Append (EmptyPara ());
sb.Append (EmptyPara ());
sb.Append (Para (pj.Eg()));
return sb.ToString ();
}

/// <summary>
/// The returned name list is empty when no child fields are given, because the static table binds
/// no child columns.
/// </summary>
public static (string Html, IReadOnlyList<string> LineItemsFields) BuildInvoiceOrQuote (string title, string boundTable, IReadOnlyList<ScaffoldField> fields, bool isQuote, IReadOnlyList<ScaffoldField> lineItemsChildFields)
{
var label = isQuote ? pj.Eh() : pj.EH();
var numberToken = isQuote ? pj.Ea() : pj.EA();
var primaryName = FindPrimaryName(fields);
var sb = new StringBuilder ();
sb.Append (Heading (title ?? label));
sb.Append (EmptyPara ());
// When child fields are present, the number line and the quote-only line get an empty value, and
// the closing paragraph uses fixed text with no token.
var hasLineItemsChild = lineItemsChildFields != null;
sb.Append (Para (isQuote ? pj.Ei() : pj.EI(), bold: true));
sb.Append (AddressBlock (boundTable, fields, primaryName));
sb.Append (EmptyPara ());
sb.Append (hasLineItemsChild ? FieldLine(label + pj.EJ(), string.Empty) : FieldLine(label + pj.EJ(), Token(numberToken + pj.Ej())));
sb.Append (FieldLine (label + pj.EK(), Token (pj.bQ(), pj.bp())));
if (isQuote)
{
sb.Append (isQuote && hasLineItemsChild ? FieldLine (pj.Ek(), string.Empty) : FieldLine (pj.Ek(), Token (pj.EL(), pj.bp())));
}

sb.Append (EmptyPara ());
IReadOnlyList<string> lineItemsFields;
if (lineItemsChildFields != null)
{
var (tableHtml, tableFields) = LineItemsTableFromRelationship(boundTable, lineItemsChildFields);
sb.Append (tableHtml);
lineItemsFields = tableFields;
}
else
{
sb.Append (LineItemsTable ());
lineItemsFields = Array.Empty<string>();
}

sb.Append (EmptyPara ());
sb.Append (hasLineItemsChild ? Para (pj.EN(), bold: true) : Para(pj.El() + Token(pj.EM(), pj.Em()), bold: true));
return (sb.ToString (), lineItemsFields);
}

private static ScaffoldField FindPrimaryName (IReadOnlyList<ScaffoldField> fields) => fields.FirstOrDefault (f => f.IsPrimaryName);

/// <summary>
/// The match is case-insensitive, and when logical names are duplicated the first in list order
/// wins.
/// </summary>
private static ScaffoldField FindField (IReadOnlyList<ScaffoldField> fields, string logicalName) => fields.FirstOrDefault (f => string.Equals (f.LogicalName, logicalName, StringComparison.OrdinalIgnoreCase));

/// <summary>
/// Fills up to count fields, first in AddressFieldPriority order and then from the remaining fields
/// in list order, and consumed stops any field from being picked twice. Example with count 2:
/// fields [Name (primary), X, Y] with no priority match give [X, Y]; if only the third priority
/// name matches Y, the result is [Y, X].
/// </summary>
private static IReadOnlyList<ScaffoldField> SelectSupplemental (IReadOnlyList<ScaffoldField> fields, ScaffoldField primaryName, int count)
{
var consumed = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
if (primaryName != null) {
consumed.Add (primaryName.LogicalName);
}
var selected = new List<ScaffoldField> ();
foreach (var hinted in AddressFieldPriority) {
if (selected.Count >= count) {
break;
}
var field = FindField(fields, hinted);
if (field != null && consumed.Add (field.LogicalName))
{
selected.Add (field);
}
}

foreach (var field in fields) {
if (selected.Count >= count) {
break;
}
if (consumed.Add (field.LogicalName)) {
selected.Add (field);
}
}

return selected;
}

/// <summary>
/// Emits the bold primary-name line, then the email line, a combined city/state/zip line, and then
/// the street and country lines. Each part is skipped when its field is missing.
/// </summary>
private static string AddressBlock (string boundTable, IReadOnlyList<ScaffoldField> fields, ScaffoldField primaryName)
{
var sb = new StringBuilder ();
if (primaryName != null)
{
sb.Append (Para (BoundToken (boundTable, primaryName.LogicalName), bold: true));
}

var email = FindField(fields, pj.En());
if (email != null)
{
sb.Append (Para (BoundToken (boundTable, email.LogicalName)));
}

var city = FindField(fields, pj.EO());
var state = FindField(fields, pj.Eo());
var zip = FindField(fields, pj.EP());
var cityStateZip = BuildCityStateZipText (boundTable, city, state, zip);
if (cityStateZip != null) {
// This value is never null here, because BuildCityStateZipText returns null only when all three
// fields are missing.
var anchor = city ?? state ?? zip;
sb.Append (Para (pj.Ep() + boundTable + pj.CY() + anchor.LogicalName + pj.EQ() + cityStateZip + pj.Eq()));
}

var street = FindField(fields, pj.ER());
if (street != null) {
sb.Append (Para (BoundToken (boundTable, street.LogicalName)));
}

var country = FindField(fields, pj.Er());
if (country != null) {
sb.Append (Para (BoundToken (boundTable, country.LogicalName)));
}

return sb.ToString ();
}

/// <summary>
/// Puts pj.cm() between city and state and a space before the postal token. For example, city and
/// postal alone give city token, space, postal token, and postal alone gives just its token.
/// </summary>
private static string BuildCityStateZipText (string boundTable, ScaffoldField city, ScaffoldField state, ScaffoldField postal)
{
if (city == null && state == null && postal == null) {
return null;
}
var sb = new StringBuilder ();
if (city != null)
{
sb.Append (BoundToken (boundTable, city.LogicalName));
}
if (state != null) {
if (sb.Length > 0)
{
sb.Append (pj.cm());
}
sb.Append (BoundToken (boundTable, state.LogicalName));
}

if (postal != null) {
if (sb.Length > 0)
{
sb.Append (' ');
}
sb.Append (BoundToken (boundTable, postal.LogicalName));
}

return sb.ToString ();
}

/// <summary>
/// Used when no child field list is supplied; its cells hold unbound tokens, and the third one
/// carries a format.
/// </summary>
private static string LineItemsTable ()
{
var bt = pj.ES();
var sb = new StringBuilder ();
sb.Append (pj.Es());
sb.Append (pj.ET());
sb.Append (pj.Et()).Append(bt).Append(pj.EU());
sb.Append (pj.Et()).Append(bt).Append(pj.Eu());
sb.Append (pj.Et()).Append(bt).Append(pj.EV());
sb.Append (pj.Ev());
sb.Append (pj.ET());
sb.Append (pj.Et()).Append(bt).Append(pj.EW()).Append (Escape (Token (pj.Ew()))).Append(pj.EX());
sb.Append (pj.Et()).Append(bt).Append(pj.Ex()).Append (Escape (Token (pj.EY()))).Append(pj.EX());
sb.Append (pj.Et()).Append(bt).Append(pj.Ex()).Append (Escape (Token (pj.Ey(), pj.Em()))).Append(pj.EZ());
sb.Append (pj.Ev());
sb.Append (pj.Ez());
return sb.ToString ();
}

/// <summary>
/// Builds a header row with one cell per resolved column and a single body row. The first body cell
/// is prefixed with text holding the relationship path, and the last cell is followed by pj.eD(),
/// so with one column both land in the same cell. With no resolved columns, only a single paragraph
/// and no names are returned.
/// </summary>
private static (string Html, IReadOnlyList<string> FieldNames) LineItemsTableFromRelationship (string boundTable, IReadOnlyList<ScaffoldField> childFields)
{
var resolved = LineItemsFieldsFrom (childFields);
var relationshipPath = boundTable + pj.EB();
if (resolved.Count == 0) {
var opener = pj.eA() + Escape(pj.ea() + relationshipPath + pj.eB()) + pj.eb();
return (opener, Array.Empty<string>());
}
var bt = pj.ES();
var sb = new StringBuilder ();
sb.Append(pj.Es());
sb.Append(pj.ET());
foreach (var item in resolved)
{
sb.Append(pj.Et()).Append(bt).Append(pj.eC()).Append(Escape(item.Label)).Append(pj.ec());
}

sb.Append(pj.Ev());
sb.Append(pj.ET());
for (var i = 0; i < resolved.Count; i++)
{
var item = resolved[i];
var token = Token(item.Field.LogicalName, item.Format);
var firstPrefix = i == 0 ? pj.ea() + relationshipPath + pj.EQ() : string.Empty;
var lastSuffix = i == resolved.Count - 1 ? pj.eD() : string.Empty;
sb.Append(pj.Et()).Append(bt).Append(pj.Ex()).Append(firstPrefix).Append(Escape(token)).Append(lastSuffix).Append(pj.EX());
}

sb.Append(pj.Ev());
sb.Append(pj.Ez());
var fieldNames = resolved.Select(item => item.Field.LogicalName).ToList();
return (sb.ToString(), fieldNames);
}

private static IReadOnlyList<(string Label, ScaffoldField Field, string Format)> LineItemsFieldsFrom (IReadOnlyList<ScaffoldField> childFields)
{
// Sorting makes the fallback primary and the hint matches independent of input order, and OrderBy
// keeps input order for names that tie.
var ordered = childFields.OrderBy (f => f.LogicalName, StringComparer.OrdinalIgnoreCase).ToList ();
// When no field is flagged, the alphabetically first field is used; an empty list leaves all three
// null and the result empty.
var primary = FindPrimaryName (ordered) ?? ordered.FirstOrDefault();
var quantity = FindFirstFieldMatchingHint (ordered, QuantityFieldHints, primary);
// Excluding quantity keeps one field from filling two columns.
var price = FindFirstFieldMatchingHint (ordered, PriceFieldHints, primary, quantity);
var resolved = new List<(string Label, ScaffoldField Field, string Format)>();
if (primary != null) {
resolved.Add((pj.ed(), primary, null));
}
if (quantity != null) {
resolved.Add((pj.eE(), quantity, null));
}
if (price != null) {
resolved.Add((pj.ee(), price, null));
}
return resolved;
}

/// <summary>
/// Hints are tried in array order and each one scans every field, so hint order outranks field
/// order. Example: with sorted fields [a, c], where c matches the first hint and a matches the
/// second, c is returned.
/// </summary>
private static ScaffoldField FindFirstFieldMatchingHint (IReadOnlyList<ScaffoldField> orderedFields, string[] hints, params ScaffoldField[] exclude)
{
var excluded = new HashSet<string> (exclude.Where (f => f != null).Select (f => f.LogicalName), StringComparer.OrdinalIgnoreCase);
foreach (var hint in hints)
{
var match = orderedFields.FirstOrDefault(f => !excluded.Contains(f.LogicalName)
                     && (f.LogicalName.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0
                         || f.DisplayLabel.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0));
if (match != null) {
return match;
}
}

return null;
}

private static string BoundToken (string boundTable, string logicalName) => pj.x() + boundTable + pj.CY() + logicalName + pj.EQ ();

private static string Token (string fieldName, string format = null) => format == null ? pj.x() + fieldName + pj.EQ () : pj.x() + fieldName + pj.CZ() + format + pj.EQ ();

/// <summary>
/// Label and token are escaped separately and passed as pre-escaped, so Para does not escape them a
/// second time.
/// </summary>
private static string FieldLine (string label, string token) => Para (Escape (label) + pj.eF () + Escape (token), preEscaped: true);

private static string Heading (string text) => pj.ef() + Escape (text) + pj.eG();

private static string EmptyPara () => pj.eg();

/// <summary>
/// Bold markup is added after escaping so that it stays markup.
/// </summary>
private static string Para (string text, bool bold = false, bool preEscaped = false)
{
var content = preEscaped ? text : Escape (text);
if (bold)
{
content = pj.eH() + content + pj.eh();
}

return pj.eA() + content + pj.eb();
}

/// <summary>
/// Each Replace runs on the previous one's output, so text that a later replacement inserts is
/// never reprocessed by an earlier one.
/// </summary>
private static string Escape (string text) => text.Replace(pj.eI(), pj.ei()).Replace(pj.eJ(), pj.ej()).Replace(pj.eK(), pj.ek());
}
}
