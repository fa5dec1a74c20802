namespace SolneTor.Plugins.Telemetry;

// The result of one best-effort telemetry send (see TelemetryReporter).
internal enum TelemetrySendOutcome
{
    NoEndpointConfigured,
    NoSigningKey,
    SendFailed,
    RejectedByServer,
    Sent,
}
