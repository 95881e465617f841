/*
 * Turns the optional dataSource, account, tool and provider query strings into a SourceFilter, or
 * into a 400 problem result for the first one that fails. The dimensions are checked in that
 * order: numeric ids must be plain digits, at least 1, and found in their repository; tool must
 * parse as a known tool; provider is lowercased and must match a code pattern. A
 * DataSourceSelection carries either the filter with a null error or a default filter with the
 * error, so callers check Error before using the filter.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TokensUsage.Contracts;
using TokensUsage.Probe.Collection;
using TokensUsage.Probe.Storage;

namespace TokensUsage.Probe.Features.Common;

/// <summary>
/// Normalizes the dashboard's optional <c>dataSource=</c> query parameter into a typed
/// <see cref="SourceFilter"/> for service calls.
/// </summary>
internal sealed partial class DataSourceResolver
{
    private readonly DataSourceRepository _sources;
    private readonly AccountRepository _accounts;

    public DataSourceResolver(
        DataSourceRepository sources,
        AccountRepository accounts)
    {
        _sources = sources;
        _accounts = accounts;
    }

    /// <summary>
    /// Null/blank <paramref name="dataSource"/>, <paramref name="account"/>, or
    /// <paramref name="tool"/> means "no constraint in that dimension".
    /// <paramref name="provider"/> is a normalized provider code (null/blank = none).
    /// </summary>
    public async Task<DataSourceSelection> ResolveAsync(
        string? dataSource,
        string? account,
        CancellationToken ct,
        string? tool = null,
        string? provider = null)
    {
        long? sourceId = null;
        if (!string.IsNullOrWhiteSpace(dataSource))
        {
            // NumberStyles.None rejects signs, whitespace and separators, so " 5" and "+5" fail,
            // as does a value too large for long. "0" parses but fails id < 1 before any
            // repository lookup.
            if (!long.TryParse(dataSource, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
             || id < 1 || await _sources.GetAsync(id, ct) is null)
            {
                // Returns at the first invalid dimension, so later parameters are never validated
                // or looked up.
                return new DataSourceSelection(default, InvalidSource());
            }
            sourceId = id;
        }
        long? accountId = null;
        if (!string.IsNullOrWhiteSpace(account))
        {
            if (!long.TryParse(account, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
             || id < 1 || await _accounts.GetAsync(id, ct) is null)
            {
                return new DataSourceSelection(default, InvalidAccount());
            }
            accountId = id;
        }
        string? toolFilter = null;
        if (!string.IsNullOrWhiteSpace(tool))
        {
            // Validate against the known tools and always forward the canonical tool name.
            if (!UsageSourceAdapters.TryParseTool(tool, out var parsedTool))
            {
                return new DataSourceSelection(default, InvalidTool());
            }
            toolFilter = parsedTool.ToString();
        }
        string? providerFilter = null;
        if (!string.IsNullOrWhiteSpace(provider))
        {
            // Lowercasing before the match lets "OpenAI" pass as "openai", and the lowercase form
            // is what gets forwarded.
            var code = provider.ToLowerInvariant();
            if (!ProviderCode().IsMatch(code))
            {
                return new DataSourceSelection(default, InvalidProvider());
            }
            providerFilter = code;
        }

        return new DataSourceSelection(
            new SourceFilter(sourceId, accountId, toolFilter, providerFilter), null);
    }

    /// <summary>
    /// A code must start with a letter or digit, followed by up to 63 letters, digits, dots,
    /// underscores or hyphens, for 1 to 64 characters. \A and \z anchor the whole string, and
    /// unlike $ they reject a trailing newline.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9._-]{0,63}\z")]
    private static partial Regex ProviderCode();

    private static IResult InvalidTool()
        => ApiProblems.BadRequest(
            "Ferramenta inválida",
            "'tool' deve ser o nome de uma ferramenta conhecida (por exemplo ClaudeCode ou Pi).");

    private static IResult InvalidProvider()
        => ApiProblems.BadRequest(
            "Provedor inválido",
            $"'provider' deve ser o código de um provedor: letras minúsculas, números, ponto, hífen ou sublinhado.");

    private static IResult InvalidSource()
        => ApiProblems.BadRequest(
            "Fonte inválida",
            "'dataSource' deve ser o id de uma fonte de dados cadastrada.");

    private static IResult InvalidAccount()
        => ApiProblems.BadRequest(
            "Conta inválida",
            "'account' deve ser o id de uma conta cadastrada.");
}

/// <summary>
/// When Error is set, Filter is the default value, so Id then reads null.
/// </summary>
internal readonly record struct DataSourceSelection(SourceFilter Filter, IResult? Error)
{
    public long? Id => Filter.DataSourceId;
}
