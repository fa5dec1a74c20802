/*
 * Immutable records that carry the inputs and byte-array outputs of two DOCX operations: setting
 * document properties and adding a text watermark.
 */
namespace SolneTor.Core.DocxUtils;

/// <summary>
/// Every property defaults to null, so a caller can pass only the ones it sets.
/// </summary>
public sealed record DocxSetPropertiesOptions(
	string? Title = null,
	string? Author = null,
	string? Subject = null,
	string? Keywords = null,
	string? Category = null,
	string? Comments = null);

public sealed record DocxSetPropertiesResult(
	byte[] Content);

/// <summary>
/// Only Text is required; the other parameters have defaults.
/// </summary>
public sealed record DocxWatermarkOptions(
	string Text,
	string ColorHex = "silver",
	string FontFamily = "Calibri",
	double WidthPt = 415.65,
	double HeightPt = 207.85,
	int RotationDegrees = -45,
	bool SemiTransparent = true);

public sealed record DocxWatermarkResult(
	byte[] Content);
