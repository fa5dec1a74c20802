/*
 * Delegate signature: takes a source byte array and returns a ConversionRungOutcome.
 */
namespace SolneTor.Core.Conversion
{
    public delegate ConversionRungOutcome ConversionRungHandler(byte[] sourceBytes);
}
