/*
 * Works out which part of the tree a block tag pair governs, returned as a container element plus
 * the contiguous run of its children from the open tag to the close tag, inclusive. Tags in rows
 * of the same table give whole table rows, tags in one paragraph give that paragraph, and anything
 * else gives the children of the nearest shared ancestor that hold the two tags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx.Internal;

internal static class PptxScopeResolver
{
    /// <summary>
    /// Only the nearest enclosing row and table of each paragraph are considered.
    /// </summary>
    public static ScopeUnit DetermineScope(PptxTemplateToken openToken, PptxTemplateToken closeToken)
    {
        Paragraph openParagraph = openToken.Paragraph;
        Paragraph closeParagraph = closeToken.Paragraph;
        TableRow? openRow = openParagraph.Ancestors<TableRow>().FirstOrDefault();
        TableRow? closeRow = closeParagraph.Ancestors<TableRow>().FirstOrDefault();
        Table? openTable = openParagraph.Ancestors<Table>().FirstOrDefault();
        Table? closeTable = closeParagraph.Ancestors<Table>().FirstOrDefault();

        // Table mode needs both paragraphs in rows and the same nearest table; a table on only one
        // side falls through to the paragraph or sibling rules.
        if (openRow is not null && closeRow is not null && openTable is not null && openTable == closeTable)
        {
            if (openRow == closeRow)
            {
                return new ScopeUnit(openTable, new List<OpenXmlElement> { openRow });
            }

            // Rows are looked up among the table's direct child rows, and a close row ahead of the
            // open row, or a row not found there, is an error. Open in row 2 and close in row 4
            // gives rows 2, 3 and 4.
            List<TableRow> rows = openTable.Elements<TableRow>().ToList();
            int openIndex = rows.IndexOf(openRow);
            int closeIndex = rows.IndexOf(closeRow);
            if (openIndex < 0 || closeIndex < 0 || closeIndex < openIndex)
            {
                throw new SolneTorException(TemplateErrorCatalog.UnreachableState, TemplateErrorCatalog.ScopeNotResolvedPrefix + openToken.RawToken + " and " + closeToken.RawToken + " spans noncontiguous table rows.");
            }

            List<OpenXmlElement> elements = rows.GetRange(openIndex, closeIndex - openIndex + 1).Cast<OpenXmlElement>().ToList();
            return new ScopeUnit(openTable, elements);
        }

        if (openParagraph == closeParagraph)
        {
            // A paragraph with no parent cannot form a scope unit and is reported as an error.
            return new ScopeUnit(openParagraph.Parent ?? throw new SolneTorException(TemplateErrorCatalog.UnreachableState, TemplateErrorCatalog.ScopeNotResolvedPrefix + openToken.RawToken + " has no parent."), new List<OpenXmlElement> { openParagraph });
        }

        return SiblingRangeScope(openToken, closeToken);
    }

    private static ScopeUnit SiblingRangeScope(PptxTemplateToken openToken, PptxTemplateToken closeToken)
    {
        // Both ancestry lists run from the paragraph upward, so the first open-side entry also
        // found on the close side is the nearest shared ancestor.
        List<OpenXmlElement> openAncestry = AncestorsIncludingSelf(openToken.Paragraph);
        List<OpenXmlElement> closeAncestry = AncestorsIncludingSelf(closeToken.Paragraph);
        HashSet<OpenXmlElement> closeSet = new(closeAncestry);
        OpenXmlElement? commonAncestor = null;
        OpenXmlElement openRepresentative = openToken.Paragraph;
        foreach (OpenXmlElement candidate in openAncestry)
        {
            if (closeSet.Contains(candidate))
            {
                commonAncestor = candidate;
                break;
            }

            // openRepresentative trails one step behind, ending as the child of the shared
            // ancestor that holds the open paragraph.
            openRepresentative = candidate;
        }

        if (commonAncestor is null)
        {
            throw new SolneTorException(TemplateErrorCatalog.UnreachableState, TemplateErrorCatalog.ScopeNotResolvedPrefix + openToken.RawToken + " and " + closeToken.RawToken + " have no common ancestor.");
        }

        int closeRepresentativeIndex = closeAncestry.IndexOf(commonAncestor);
        // The close side's representative is the entry just below the shared ancestor in its list.
        // For paragraphs P1 and P3 in one text body, the shared ancestor is that body and the unit
        // is P1, P2 and P3.
        OpenXmlElement closeRepresentative = closeRepresentativeIndex > 0 ? closeAncestry[closeRepresentativeIndex - 1] : closeToken.Paragraph;
        List<OpenXmlElement> siblings = commonAncestor.ChildElements.ToList();
        int openIndex = siblings.IndexOf(openRepresentative);
        int closeIndex = siblings.IndexOf(closeRepresentative);
        // A representative missing from the siblings, or a close side ahead of its open side, is
        // an error.
        if (openIndex < 0 || closeIndex < 0 || closeIndex < openIndex)
        {
            throw new SolneTorException(TemplateErrorCatalog.UnreachableState, TemplateErrorCatalog.ScopeNotResolvedPrefix + openToken.RawToken + " and " + closeToken.RawToken + " spans noncontiguity.");
        }

        List<OpenXmlElement> unit = siblings.GetRange(openIndex, closeIndex - openIndex + 1);
        return new ScopeUnit(commonAncestor, unit);
    }

    private static List<OpenXmlElement> AncestorsIncludingSelf(OpenXmlElement element)
    {
        List<OpenXmlElement> result = new() { element };
        OpenXmlElement? parent = element.Parent;
        while (parent is not null)
        {
            result.Add(parent);
            parent = parent.Parent;
        }

        return result;
    }

}
