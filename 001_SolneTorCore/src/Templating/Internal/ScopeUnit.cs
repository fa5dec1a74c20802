using System.Collections.Generic;
using DocumentFormat.OpenXml;

namespace SolneTor.Core.Templating.Internal;

// The body unit an {#each}/{#if}/{#unless} block governs: the siblings from
// the block's open tag to its matching close tag inclusive (a single child
// element when both are on one element, otherwise a contiguous run under one
// shared parent), together with that shared parent; paragraphs are one
// instance of this.
internal sealed class ScopeUnit
{
    /// <summary>
    /// Elements is stored as given, not copied; ResolveEach reads Elements[0] as the insertion
    /// anchor, so the list must be non-empty and in document order.
    /// </summary>
    public ScopeUnit(OpenXmlElement parent, IReadOnlyList<OpenXmlElement> elements)
    {
        Parent = parent;
        Elements = elements;
    }

    // The element whose children contain the unit's elements.
    public OpenXmlElement Parent { get; }

    // The elements the block governs in document order: the open tag's
    // element first, then each subsequent element up to and including the
    // element containing the close tag.
    public IReadOnlyList<OpenXmlElement> Elements { get; }
}
