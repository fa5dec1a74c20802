namespace SolneTor.Core.Templating.Internal;

/// <summary>
/// The two OnMissing values, compared ordinally: a missing field renders empty, or fails.
/// </summary>
internal static class OnMissingPolicy
{
    public const string Blank = "blank";
    public const string Error = "error";
}
