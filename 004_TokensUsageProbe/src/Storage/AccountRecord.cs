/*
 * Holds one stored account: its tool, optional external identifiers, billing type, label, plan,
 * timestamps and optional weekly reset values.
 */
namespace TokensUsage.Probe.Storage;

public sealed record AccountRecord(
    long Id,
    string Tool,
    string? ExternalId,
    string? OrganizationExternalId,
    string? BillingType,
    string? Label,
    string? Plan,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    int? WeeklyResetDay = null,
    int? WeeklyResetMinute = null);
