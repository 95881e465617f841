/*
 * Defines the immutable records that make up a collection status response: OTLP intake, backup,
 * last downtime and statusline state, nested in CollectionStatusResponse alongside a list of
 * per-source statuses. The response type writes out its constructor, init properties and
 * Deconstruct by hand. This lets it keep tuple-style deconstruction while System.Text.Json binds
 * incoming JSON through the attributed constructor.
 */
using System.Text.Json.Serialization;

namespace TokensUsage.Contracts;

public sealed record OtlpStatus(bool Enabled, string Endpoint, DateTimeOffset? LastReceivedAt, int ReceivedRequests, int MatchedRequests, decimal OfficialCostUsd, decimal CalculatedCostUsd);

public sealed record BackupStatus(DateTimeOffset? LastBackupAt, string? LastBackupFile, int Kept, string? LastErrorCode);

public sealed record DowntimeNotice(DateTimeOffset StoppedAt, DateTimeOffset ResumedAt, bool HistoryMayBeLost);

public sealed record CollectionStatusResponse
{
    /// <summary>
    /// System.Text.Json matches each constructor parameter to the property with the same name,
    /// ignoring case, so renaming only one side breaks deserialization. Statusline defaults to
    /// null, so JSON without that field still binds.
    /// </summary>
    [JsonConstructor]
    public CollectionStatusResponse(string ProbeVersion, string DeviceName, string Address, DateTimeOffset StartedAt, int Sessions, int Requests, IReadOnlyList<SourceCollectionStatus> Sources, BackupStatus Backup, DowntimeNotice? LastDowntime, OtlpStatus Otlp, StatuslineStatus? Statusline = null)
    {
        this.ProbeVersion = ProbeVersion;
        this.DeviceName = DeviceName;
        this.Address = Address;
        this.StartedAt = StartedAt;
        this.Sessions = Sessions;
        this.Requests = Requests;
        this.Sources = Sources;
        this.Backup = Backup;
        this.LastDowntime = LastDowntime;
        this.Otlp = Otlp;
        this.Statusline = Statusline;
    }

    public string ProbeVersion { get; init; }

    public string DeviceName { get; init; }

    public string Address { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public int Sessions { get; init; }

    public int Requests { get; init; }

    public IReadOnlyList<SourceCollectionStatus> Sources { get; init; }

    public BackupStatus Backup { get; init; }

    public DowntimeNotice? LastDowntime { get; init; }

    public OtlpStatus Otlp { get; init; }

    public StatuslineStatus? Statusline { get; init; }

    /// <summary>
    /// Outputs follow constructor order, so deconstructing assignments and positional patterns line
    /// up with construction. A new property has to be added to both.
    /// </summary>
    public void Deconstruct(out string ProbeVersion, out string DeviceName, out string Address, out DateTimeOffset StartedAt, out int Sessions, out int Requests, out IReadOnlyList<SourceCollectionStatus> Sources, out BackupStatus Backup, out DowntimeNotice? LastDowntime, out OtlpStatus Otlp, out StatuslineStatus? Statusline)
    {
        ProbeVersion = this.ProbeVersion;
        DeviceName = this.DeviceName;
        Address = this.Address;
        StartedAt = this.StartedAt;
        Sessions = this.Sessions;
        Requests = this.Requests;
        Sources = this.Sources;
        Backup = this.Backup;
        LastDowntime = this.LastDowntime;
        Otlp = this.Otlp;
        Statusline = this.Statusline;
    }
}
