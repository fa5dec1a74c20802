namespace SolneTor.Core.Templating.TokenValidation;

/// <summary>
/// A single token reference found in a template, classified by <see cref="ScannedTokenKind"/>.
/// Carries the raw token text plus location/format metadata where the token provides it.
/// </summary>
/// <param name="RawToken">The token text exactly as written in the template.</param>
/// <param name="Kind">Classification produced by the scan pass.</param>
/// <param name="Path">Path the token points at, or <c>null</c> when not applicable.</param>
/// <param name="Format">Format the token requests, or <c>null</c>.</param>
/// <param name="ImageName">Image name for image tokens, or <c>null</c> otherwise.</param>
public sealed record ScannedToken(string RawToken, ScannedTokenKind Kind, string Path, string Format = null, string ImageName = null);
