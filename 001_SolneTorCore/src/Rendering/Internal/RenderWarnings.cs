/*
 * Collects warning messages, keeping each distinct message once, in the order it was first added.
 */
using System.Collections.Generic;

namespace SolneTor.Core.Rendering.Internal
{
    internal sealed class RenderWarnings
    {
        private readonly List<string> _messages = new List<string>();
        private readonly HashSet<string> _seen = new HashSet<string>();

        public void AddOnce(string message)
        {
            if (_seen.Add(message))
            {
                _messages.Add(message);
            }
        }

        public IReadOnlyList<string> Messages => _messages;
    }
}
