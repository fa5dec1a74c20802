/*
 * Immutable metadata record; Pages may be null and Engine defaults to null.
 */
namespace SolneTor.Core.Envelope;

public sealed record OperationMeta(int? Pages, long DurationMs, string Edition, string? Engine = null);
