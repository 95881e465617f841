using System;

namespace TokensUsage.Contracts;

/// <summary>
/// Records compare by value, so two responses are equal only when all four fields match.
/// </summary>
public sealed record HealthResponse(
    string Status,
    string Version,
    string DeviceName,
    DateTimeOffset StartedAt)
{
    /// <summary>The status text of a healthy Probe.</summary>
    public const string OkStatus = "ok";
}
