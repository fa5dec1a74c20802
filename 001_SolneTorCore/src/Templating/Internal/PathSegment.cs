using System.Collections.Generic;
using System.Text.Json;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal
{
    /// <summary>
    /// One segment of a parsed path: a property name plus zero or more integer array subscripts.
    /// </summary>
    internal sealed class PathSegment
    {
        public PathSegment(string name, IReadOnlyList<int> indices)
        {
            // Indices may be empty when the segment is a plain property name with no subscripts.
            Name = name;
            Indices = indices;
        }

        public string Name { get; }
        public IReadOnlyList<int> Indices { get; }
    }
}
