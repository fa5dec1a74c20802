/*
 * Immutable record holding an output file's name, bytes and content type.
 */
namespace SolneTor.Core.Envelope;

public sealed record FileOutput(string FileName, byte[] Content, string ContentType);
