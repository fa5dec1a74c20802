/*
 * Wraps a produced document as one byte array.
 */
namespace SolneTor.Core.DocxUtils;

public sealed record DocxMergeResult(byte[] Content);
