/*
 * Works out which sibling elements an each/if region covers, from the paragraphs that hold its
 * opening and closing tokens, and returns them with their container as a ScopeUnit. DetermineScope
 * tries three cases in order. Both tokens in rows of the same nearest table give a row range. Both
 * tokens in one paragraph give that paragraph. Anything else goes to ParagraphRangeScope, which
 * finds the lowest shared ancestor and takes its children from the open side to the close side.
 * Placements that fit none of these end in a SolneTorException with TemplateSyntaxError.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// Determines the scope unit (row block, table, or paragraph block) of an each/if region
    /// given its open and close tokens.
    /// </summary>
    internal static class EachIfScopeResolver
    {
        public static ScopeUnit DetermineScope(TemplateToken openToken, TemplateToken closeToken)
        {
            Paragraph? openPara = openToken.Paragraph;
            Paragraph? closePara = closeToken.Paragraph;

            // Only the nearest row and table count, so tokens inside a nested table are matched
            // against that inner table and its rows.
            TableRow? openRow = openPara.Ancestors<TableRow>().FirstOrDefault();
            TableRow? closeRow = closePara.Ancestors<TableRow>().FirstOrDefault();
            Table? openTable = openPara.Ancestors<Table>().FirstOrDefault();
            Table? closeTable = closePara.Ancestors<Table>().FirstOrDefault();

            // The row case needs both tokens in rows of the same nearest table; a token in a table
            // whose partner is outside it, or tokens in two different tables, go on to the
            // paragraph checks below.
            if (openRow != null && closeRow != null && openTable != null && openTable == closeTable)
            {
                if (openRow == closeRow)
                {
                    return new ScopeUnit(openTable, new List<OpenXmlElement> { openRow });
                }

                // Row positions come from the table's direct TableRow children, and last < first
                // means the close token sits in an earlier row. Example: open in row 2 and close
                // in row 4 of five rows gives first 1, last 3 and a range of three rows.
                var rows = openTable.Elements<TableRow>().ToList();
                int first = rows.IndexOf(openRow);
                int last = rows.IndexOf(closeRow);
                if (first < 0 || last < 0 || last < first)
                {
                    throw new SolneTorException(
                        ErrorCodes.TemplateSyntaxError,
                        $"The '{openToken.RawToken}' and '{closeToken.RawToken}' tokens open in rows of a table that cannot be matched as a row range.");
                }

                var rowsInScope = rows.GetRange(first, last - first + 1).Cast<OpenXmlElement>().ToList();
                return new ScopeUnit(openTable, rowsInScope);
            }

            // Tokens in the same paragraph but not in a table row give a one-paragraph scope owned
            // by the paragraph's parent; a paragraph with no parent is rejected.
            if (ReferenceEquals(openPara, closePara))
            {
                var paraParent = openPara!.Parent ??
                    throw new SolneTorException(
                        ErrorCodes.TemplateSyntaxError,
                        $"Paragraph containing '{openToken.RawToken}' has no parent part.");
                return new ScopeUnit(paraParent, new List<OpenXmlElement> { openPara });
            }

            return ParagraphRangeScope(openToken, closeToken);
        }

        /// <summary>Paragraph-range scope: paragraphs from open to close, inclusive.</summary>
        private static ScopeUnit ParagraphRangeScope(TemplateToken openToken, TemplateToken closeToken)
        {
            Paragraph openPara = openToken.Paragraph!;
            Paragraph closePara = closeToken.Paragraph!;

            // Both chains start at the paragraph itself and run up to the root, so the first
            // element of openChain found in closeSet is the lowest common ancestor.
            var openChain = AncestorsIncludingSelf(openPara);
            var closeChain = AncestorsIncludingSelf(closePara);
            var closeSet = new HashSet<OpenXmlElement>(closeChain);

            // Walk up from the opening paragraph to the lowest ancestor shared with the
            // closing paragraph, remembering the child of that ancestor on the opening side.
            OpenXmlElement? shared = null;
            OpenXmlElement? openChild = openPara;
            foreach (var candidate in openChain)
            {
                if (closeSet.Contains(candidate))
                {
                    shared = candidate;
                    break;
                }

                openChild = candidate;
            }

            // This only happens when the two chains end at different roots, such as paragraphs
            // from two separate parts.
            if (shared is null)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"The '{openToken.RawToken}' and '{closeToken.RawToken}' tokens open in different containers without a shared ancestor; each/if regions must not cross table/section boundaries.");
            }

            int sharedIndex = closeChain.IndexOf(shared);
            // closeChild is the element just below shared on the closing side, and index 0 means
            // shared is closePara itself. Example: open paragraph in a table cell, close paragraph
            // directly in the body: shared is the body, openChild is the whole table, and the
            // scope runs from that table to the closing paragraph.
            OpenXmlElement closeChild = sharedIndex > 0 ? closeChain[sharedIndex - 1] : closePara;

            var children = shared.ChildElements.ToList();
            int first = children.IndexOf(openChild);
            int last = children.IndexOf(closeChild);
            // A side missing from shared's children, as when shared is one of the two paragraphs
            // itself, or a close side that comes before the open side, is reported as malformed
            // ordering.
            if (first < 0 || last < 0 || last < first)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    $"The '{openToken.RawToken}' and '{closeToken.RawToken}' tokens have malformed ordering inside their shared container.");
            }

            var elements = children.GetRange(first, last - first + 1);
            return new ScopeUnit(shared, elements);
        }

        /// <summary>
        /// Returns the element followed by each ancestor, nearest first, up to the root.
        /// </summary>
        private static List<OpenXmlElement> AncestorsIncludingSelf(OpenXmlElement element)
        {
            var list = new List<OpenXmlElement> { element };
            for (var p = element.Parent; p != null; p = p.Parent)
            {
                list.Add(p);
            }

            return list;
        }
    }
}
