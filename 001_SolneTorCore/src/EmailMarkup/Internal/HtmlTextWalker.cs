/*
 * Turns a parsed HTML tree into plain text in two passes. Walk appends text nodes depth-first into
 * one buffer, dropping script, style and noscript subtrees. It turns br into a newline and puts
 * block elements on their own lines. ToPlainText then splits the buffer into lines, collapses
 * whitespace within each and merges runs of blank lines into one, so block boundaries come out as
 * line breaks or single blank lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HtmlAgilityPack;

namespace SolneTor.Core.EmailMarkup.Internal
{
    /// <summary>Walks an HTML document and produces plain text.</summary>
    internal static class HtmlTextWalker
    {
        private static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "li", "tr", "th", "td", "h1", "h2", "h3", "h4", "h5", "h6",
            "dd", "dt", "ul", "ol", "section", "article", "blockquote", "header", "footer",
        };

        private static readonly HashSet<string> SkipTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "style", "noscript",
        };

        public static string ToPlainText(HtmlDocument document)
        {
            var sb = new StringBuilder();
            Walk(document.DocumentNode, sb);
            var text = sb.ToString().Replace("\r\n", "\n");
            var lines = text.Split('\n');
            var emitted = new List<string>();
            var previousWasBlank = false;
            foreach (var raw in lines)
            {
                var line = CollapseWhitespace(raw).Trim();
                // A blank line is kept only as one separator and never at the start: "\na\n\n\nb"
                // becomes "a", "", "b".
                if (line.Length == 0)
                {
                    if (!previousWasBlank && emitted.Count > 0)
                        emitted.Add(string.Empty);
                    previousWasBlank = true;
                    continue;
                }
                emitted.Add(line);
                previousWasBlank = false;
            }
            // Removes the blank lines left by closing blocks, so the result never ends with a
            // newline.
            while (emitted.Count > 0 && emitted[emitted.Count - 1].Length == 0)
                emitted.RemoveAt(emitted.Count - 1);
            return string.Join("\n", emitted);
        }

        private static void Walk(HtmlNode node, StringBuilder sb)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                // Entities are decoded before whitespace is collapsed, so each whitespace run
                // inside one text node becomes one space; adjacent nodes can still leave several
                // spaces, which ToPlainText collapses later.
                sb.Append(CollapseWhitespace(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text)));
                return;
            }
            // Comments and other non-element node types add nothing; the Document node is let
            // through so the walk can start at the root.
            if (node.NodeType != HtmlNodeType.Element && node.NodeType != HtmlNodeType.Document)
                return;
            var name = node.Name;
            if (SkipTags.Contains(name))
                return;
            if (string.Equals(name, "br", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append('\n');
                return;
            }
            // A block also starts its own line, so inline text before it in the same container
            // is not run into the block's first word.
            if (BlockTags.Contains(name) && !CurrentLineIsBlank(sb))
                sb.Append('\n');
            foreach (var child in node.ChildNodes)
                Walk(child, sb);
            // The newline after a block ends its line, so text that follows starts on a fresh
            // line.
            if (BlockTags.Contains(name))
                sb.Append('\n');
        }

        private static bool CurrentLineIsBlank(StringBuilder sb)
        {
            // Scans back from the end to the last newline; an empty buffer, or one ending in a
            // newline, counts as blank.
            for (var i = sb.Length - 1; i >= 0 && sb[i] != '\n'; i--)
            {
                if (!char.IsWhiteSpace(sb[i]))
                    return false;
            }
            return true;
        }

        private static string CollapseWhitespace(string s)
        {
            var sb = new StringBuilder(s.Length);
            var prevWasSpace = false;
            foreach (var c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (!prevWasSpace) sb.Append(' ');
                    prevWasSpace = true;
                }
                else { sb.Append(c); prevWasSpace = false; }
            }
            return sb.ToString();
        }
    }
}
