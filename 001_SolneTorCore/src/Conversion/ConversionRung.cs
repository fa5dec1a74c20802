namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// One named step of the conversion ladder. A rung that is not enabled is skipped by the
    /// ladder without running its handler.
    /// </summary>
    public sealed class ConversionRung
    {
        private readonly ConversionRungHandler _handler;

        public ConversionRung(string name, bool enabled, ConversionRungHandler handler)
        {
            Name = name;
            Enabled = enabled;
            _handler = handler;
        }

        /// <summary>
        /// Reported as the engine when this rung produces the PDF.
        /// </summary>
        public string Name { get; }

        public bool Enabled { get; }

        public ConversionRungOutcome Run(byte[] sourceBytes) => _handler(sourceBytes);
    }
}
