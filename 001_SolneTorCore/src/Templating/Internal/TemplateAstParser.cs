/*
 * Collects the tokens of every paragraph under each root into one flat list in document order,
 * then walks that list once with a stack of open-block frames. Only tokens at nesting depth zero
 * become nodes; anything inside a block is skipped here, because the renderer parses cloned or
 * kept elements again when it resolves the block. A top-level block enters the result when its
 * close tag is seen, so it follows any top-level leaves that come before that close tag.
 */
using System.Collections.Generic;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

// Parses the body's ordered tokens into a node tree, validating block
// balance as it goes: a close tag of the wrong kind is TEMPLATE_MISMATCHED_BLOCK,
// one with nothing open TEMPLATE_STRAY_CLOSE_TAG, and an end of input with
// blocks still open TEMPLATE_UNCLOSED_BLOCK. A
// block at the top level of the parsed tree is recorded as a BlockNode;
// field tokens inside blocks are anonymous here (their scope resolution
// happens during rendering).
internal static class TemplateAstParser
{
    /// <summary>
    /// One open tag waiting for its close, remembering whether any block enclosed it when it was
    /// opened.
    /// </summary>
    private readonly struct Frame
    {
        public Frame(TemplateTokenKind openKind, TemplateToken openToken, bool isTopLevel)
        {
            OpenKind = openKind;
            OpenToken = openToken;
            IsTopLevel = isTopLevel;
        }

        public TemplateTokenKind OpenKind { get; }
        public TemplateToken OpenToken { get; }
        public bool IsTopLevel { get; }
    }

    public static IReadOnlyList<TemplateNode> Parse(IReadOnlyList<OpenXmlElement> roots)
    {
        var tokens = new List<TemplateToken>();
        foreach (var root in roots)
            foreach (var paragraph in AllParagraphs(root))
                tokens.AddRange(TemplateLexer.FindTokens(paragraph));

        var topNodes = new List<TemplateNode>();
        var stack = new Stack<Frame>();

        foreach (var token in tokens)
        {
            switch (token.Kind)
            {
                case TemplateTokenKind.EachOpen:
                case TemplateTokenKind.IfOpen:
                case TemplateTokenKind.UnlessOpen:
                    // IsTopLevel is taken before the push, so it is true only when no enclosing
                    // block is open.
                    stack.Push(new Frame(token.Kind, token, stack.Count == 0));
                    break;

                case TemplateTokenKind.EachClose:
                case TemplateTokenKind.IfClose:
                case TemplateTokenKind.UnlessClose:
                    HandleClose(token, stack, topNodes);
                    break;

                case TemplateTokenKind.Image:
                    // Image tokens inside a block are dropped here and picked up when the block's
                    // elements are rendered.
                    if (stack.Count == 0) topNodes.Add(new ImageLeafNode(token));
                    break;

                default:
                    // Fields, aggregates and any other non-block kinds share this branch.
                    if (stack.Count == 0) topNodes.Add(new FieldLeafNode(token));
                    break;
            }
        }

        // Only the innermost unclosed block is reported: with {#each a}{#if b} left open, the
        // message names {#if b}.
        if (stack.Count > 0)
        {
            var open = stack.Peek();
            throw new SolneTorException(
                ErrorCodes.TemplateUnclosedBlock,
                "{" + open.OpenToken.RawToken + "} has no matching "
                    + ExpectedCloseText(open.OpenKind) + ".");
        }

        return topNodes;
    }

    // The root paragraph itself (when the root is one) plus each descendant
    // paragraph, in document order.
    private static IEnumerable<Paragraph> AllParagraphs(OpenXmlElement root)
    {
        if (root is Paragraph self) yield return self;
        foreach (var paragraph in root.Descendants<Paragraph>())
            yield return paragraph;
    }

    private static void HandleClose(TemplateToken closeToken, Stack<Frame> stack, List<TemplateNode> topNodes)
    {
        if (stack.Count == 0)
            throw new SolneTorException(
                ErrorCodes.TemplateStrayCloseTag,
                "{" + closeToken.RawToken + "} has no matching {#if}, {#unless}, or {#each}.");

        // The frame is popped before the kind check; on a mismatch the throw ends parsing anyway.
        var open = stack.Pop();
        if (ExpectedClose(open.OpenKind) != closeToken.Kind)
            throw new SolneTorException(
                ErrorCodes.TemplateMismatchedBlock,
                "{" + closeToken.RawToken + "} does not match the open tag {" + open.OpenToken.RawToken
                    + "}, which needs " + ExpectedCloseText(open.OpenKind) + ".");

        // Nested blocks are not recorded; the enclosing block's re-render parses them as
        // top-level.
        if (open.IsTopLevel)
            topNodes.Add(new BlockNode(open.OpenKind, open.OpenToken, closeToken));
    }

    /// <summary>
    /// Frames are only pushed for the three open kinds, so Parse never reaches the default branch.
    /// </summary>
    private static TemplateTokenKind ExpectedClose(TemplateTokenKind openKind)
    {
        switch (openKind)
        {
            case TemplateTokenKind.EachOpen:
                return TemplateTokenKind.EachClose;
            case TemplateTokenKind.IfOpen:
                return TemplateTokenKind.IfClose;
            case TemplateTokenKind.UnlessOpen:
                return TemplateTokenKind.UnlessClose;
            default:
                throw new SolneTorException(
                    ErrorCodes.TemplateSyntaxError,
                    "Internal error: " + openKind + " is not an open-block token kind.");
        }
    }

    /// <summary>
    /// Used only for error messages, so an unknown kind gets a generic phrase instead of throwing.
    /// </summary>
    private static string ExpectedCloseText(TemplateTokenKind openKind)
    {
        switch (openKind)
        {
            case TemplateTokenKind.EachOpen:
                return "{/each}";
            case TemplateTokenKind.IfOpen:
                return "{/if}";
            case TemplateTokenKind.UnlessOpen:
                return "{/unless}";
            default:
                return "a close tag";
        }
    }
}
