/*
 * Defines the account and provider shapes exchanged as JSON; the list responses wrap item lists,
 * and the update request mirrors the account fields as nullable values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts
{
    /// <summary>
    /// Each plan is written and read by member name rather than number, so renaming a member
    /// changes the JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AccountPlan
    {
        Unknown,
        Api,
        Max,
        CodingPlan
    }

    public sealed record AccountItem(
        long Id,
        string ProviderCode,
        AccountPlan Plan,
        bool? Enabled,
        IReadOnlyList<long> DataSourceIds,
        int? WeeklyHoursStart,
        int? WeeklyHours);

    public sealed record AccountListResponse(IReadOnlyList<AccountItem> Items);

    /// <summary>
    /// Plan is a plain string here rather than AccountPlan, so deserialization does not check it
    /// against the enum.
    /// </summary>
    public sealed record AccountUpdateRequest(
        string? Plan,
        bool? Enabled,
        IReadOnlyList<long>? DataSourceIds,
        int? WeeklyHoursStart,
        int? WeeklyHours);

    public sealed record ProviderListResponse(IReadOnlyList<string> Items);
}
