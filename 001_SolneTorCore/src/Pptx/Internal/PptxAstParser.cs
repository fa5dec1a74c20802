/*
 * Turns template tokens found under a list of Open XML elements into a flat list of top-level
 * nodes, checking that each each, if and unless block is closed by its own kind. All paragraphs
 * are lexed first in document order, then a stack pairs opens with closes. Only blocks opened at
 * depth zero and leaves outside any block become nodes; nested content produces no node of its
 * own.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx.Internal
{
    // One paragraph may carry tokens that span multiple runs, so tokens are detected
    // per paragraph (not per run).
    internal static class PptxAstParser
    {
        public static IReadOnlyList<PptxTemplateNode> Parse(IReadOnlyList<OpenXmlElement> roots)
        {
            var tokens = new List<PptxTemplateToken>();
            foreach (var root in roots)
            {
                // Descendants does not include the root itself, so a root that is a paragraph is
                // lexed separately or its tokens would be lost.
                if (root is Paragraph rootParagraph)
                {
                    tokens.AddRange(PptxTemplateLexer.FindTokens(rootParagraph));
                }

                foreach (var paragraph in root.Descendants<Paragraph>())
                {
                    tokens.AddRange(PptxTemplateLexer.FindTokens(paragraph));
                }
            }

            var topNodes = new List<PptxTemplateNode>();
            var stack = new Stack<Frame>();

            // Example: kinds EachOpen, IfOpen, IfClose, EachClose, then a field give two nodes:
            // the IfClose pops a nested frame and adds nothing, the EachClose adds one block node,
            // and the field outside any block becomes a leaf.
            foreach (var token in tokens)
            {
                switch (token.Kind)
                {
                    case TemplateTokenKind.EachOpen:
                    case TemplateTokenKind.IfOpen:
                    case TemplateTokenKind.UnlessOpen:
                        // Top-level status is recorded at push time, since after the pop the stack
                        // depth no longer shows whether the block sat at depth zero.
                        stack.Push(new Frame(token.Kind, token, isTopLevel: stack.Count == 0));
                        break;

                    case TemplateTokenKind.EachClose:
                    case TemplateTokenKind.IfClose:
                    case TemplateTokenKind.UnlessClose:
                        HandleClose(token, stack, topNodes);
                        break;

                    case TemplateTokenKind.Image:
                        // Images and fields inside an open block are not added as nodes here.
                        if (stack.Count == 0)
                        {
                            topNodes.Add(new PptxImageLeafNode(token));
                        }
                        break;

                    default:
                        if (stack.Count == 0)
                        {
                            topNodes.Add(new PptxFieldLeafNode(token));
                        }
                        break;
                }
            }

            // Only the innermost unclosed block is named in the error; any outer unclosed blocks
            // below it on the stack go unreported.
            if (stack.Count > 0)
            {
                var unclosed = stack.Peek();
                throw new SolneTorException(
                    ErrorCodes.TemplateUnclosedBlock,
                    $"`{unclosed.OpenToken.RawToken}` has no matching `{ExpectedCloseText(unclosed.OpenKind)}`.");
            }

            return topNodes;
        }

        private static void HandleClose(PptxTemplateToken closeToken, Stack<Frame> stack, List<PptxTemplateNode> topNodes)
        {
            if (stack.Count == 0)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateStrayCloseTag,
                    $"`{closeToken.RawToken}` has no matching open block.");
            }

            // Popping before the kind check is harmless because a mismatch throws and ends the
            // whole parse.
            var frame = stack.Pop();
            if (ExpectedClose(frame.OpenKind) != closeToken.Kind)
            {
                throw new SolneTorException(
                    ErrorCodes.TemplateMismatchedBlock,
                    $"`{closeToken.RawToken}` does not match the open block `{frame.OpenToken.RawToken}`, which expects `{ExpectedCloseText(frame.OpenKind)}`.");
            }

            if (frame.IsTopLevel)
            {
                topNodes.Add(new PptxBlockNode(frame.OpenKind, frame.OpenToken, closeToken));
            }
        }

        /// <summary>
        /// Only the three open kinds are ever pushed, so the throwing arm guards that invariant
        /// rather than a normal input case.
        /// </summary>
        private static TemplateTokenKind ExpectedClose(TemplateTokenKind openKind) => openKind switch
        {
            TemplateTokenKind.EachOpen => TemplateTokenKind.EachClose,
            TemplateTokenKind.IfOpen => TemplateTokenKind.IfClose,
            TemplateTokenKind.UnlessOpen => TemplateTokenKind.UnlessClose,
            _ => throw new SolneTorException(ErrorCodes.InternalError, $"`{openKind}` is not a block-open token."),
        };

        /// <summary>
        /// Used only for error text; the fallback keeps message building from throwing on an
        /// unexpected kind.
        /// </summary>
        private static string ExpectedCloseText(TemplateTokenKind openKind) => openKind switch
        {
            TemplateTokenKind.EachOpen => "/each",
            TemplateTokenKind.IfOpen => "/if",
            TemplateTokenKind.UnlessOpen => "/unless",
            _ => "its matching close",
        };

        private readonly struct Frame
        {
            public Frame(TemplateTokenKind openKind, PptxTemplateToken openToken, bool isTopLevel)
            {
                OpenKind = openKind;
                OpenToken = openToken;
                IsTopLevel = isTopLevel;
            }

            public TemplateTokenKind OpenKind { get; }

            public PptxTemplateToken OpenToken { get; }

            public bool IsTopLevel { get; }
        }
    }
}
