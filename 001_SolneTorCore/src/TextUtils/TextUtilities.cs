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

/// <summary>
/// Mode is the split/join selector sent in the same options object; the operation ignores it.
/// </summary>
public sealed record SplitOptions(string Delimiter, int? MaxSplits = null, bool RemoveEmptyEntries = false, string? Mode = null);

public sealed record SplitResult(IReadOnlyList<string> Parts);

public sealed record JoinOptions(string? Delimiter = null, string? Mode = null);
