/*
 * Request naming a file error by data source id, path, code and optional line.
 */
namespace TokensUsage.Contracts;

public sealed record IgnoredErrorRequest(
    long DataSourceId,
    string Path,
    string Code,
    long? Line
);
