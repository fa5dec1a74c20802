using System;

namespace SolneTor.Core.Envelope
{
    /// <summary>
    /// An engine error that carries the mandatory project error taxonomy.
    /// Use <see cref="ErrorCodes"/> for the code constants.
    /// </summary>
    public sealed class SolneTorException : Exception
    {
        /// <summary>Taxonomy code, e.g. <see cref="ErrorCodes.TemplateFieldMissing"/>.</summary>
        public string Code { get; }

        public SolneTorException(string code, string message) : base(message)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
        }

        public SolneTorException(string code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code ?? throw new ArgumentNullException(nameof(code));
        }
    }
}
