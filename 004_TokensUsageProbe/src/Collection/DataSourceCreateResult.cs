using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Collection;

/// <summary>
/// The outcome of validating and registering a new data source directory. <see
/// cref="PathProblem"/> names the specific reason the path was rejected;
/// <see cref="RootPathProblem.None"/> with a non-success <see cref="Status"/>
/// identifies a problem that is not about the path itself.
/// </summary>
public sealed record DataSourceCreateResult(
    DataSourceCreateStatus Status,
    DataSourceRecord? Source,
    RootPathProblem PathProblem = RootPathProblem.None);
