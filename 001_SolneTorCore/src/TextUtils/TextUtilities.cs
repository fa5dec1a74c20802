using System.Text.Json;

namespace SolneTor.Core.TextUtils;

/// <summary>
/// Defaults apply only when omitted; an explicit null Mode stays null.
/// </summary>
public sealed record TrimOptions(string? Mode = "both", string? Characters = null);

public sealed record TrimResult(string Text);

public sealed record JoinResult(string Text);

public sealed record TextCaseOptions(string Mode);

public sealed record TextCaseResult(string Text);
