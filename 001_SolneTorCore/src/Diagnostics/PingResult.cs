/*
 * Immutable record of one ping's outcome, with timing in milliseconds, a UTC timestamp and license
 * status.
 */
using System;

namespace SolneTor.Core.Diagnostics;

public sealed record PingResult(
    int ReceivedBytes,
    long DurationMs,
    string? AssemblyVersion,
    DateTime TimestampUtc,
    PingLicenseStatus License);
