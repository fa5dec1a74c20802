/*
 * Declares option and result records whose defaults are case-sensitive matching, a block redaction
 * character and 1000 timeout.
 */
namespace SolneTor.Core.DocxUtils;

public sealed record DocxRedactPatternOptions(
	string Pattern,
	bool IgnoreCase = false,
	char RedactChar = '█',
	int TimeoutMs = 1000);

/// <summary>
/// Record equality compares the Content array by reference, not by its bytes.
/// </summary>
public sealed record DocxRedactPatternResult(
	byte[] Content,
	int RedactionCount);
