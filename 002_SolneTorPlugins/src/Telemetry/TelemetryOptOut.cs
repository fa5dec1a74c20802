namespace SolneTor.Plugins.Telemetry;

internal static class TelemetryOptOut
{
    // "0" renders the checkbox as unchecked (participating); "1" renders it
    // as checked (opted out).
    public static bool IsOptedOut(string? value)
        => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
}
