/*
 * Central set of relative API route strings and parameter names, plus helpers that insert an id
 * into a route template to build a concrete path.
 */
using System;

namespace TokensUsage.Contracts;

public static class ApiRoutes
{
    /// <summary>
    /// Every path here has no leading slash.
    /// </summary>
    public const string Health = "api/health";
    public const string Summary = "api/summary";
    public const string TimeSeries = "api/timeseries";
    public const string Breakdown = "api/breakdown";
    public const string Projects = "api/projects";
    public const string Sessions = "api/sessions";
    /// <summary>
    /// The braces mark a placeholder segment; SessionDetailFor builds the matching concrete path.
    /// </summary>
    public const string SessionDetail = "api/sessions/{sessionId}";
    public const string ExpensiveRequests = "api/requests/expensive";
    public const string Budgets = "api/budgets";
    public const string BudgetById = "api/budgets/{id}";
    public const string Pricing = "api/pricing";
    public const string CollectionStatus = "api/collection/status";
    public const string CollectionScan = "api/collection/scan";
    public const string CollectionIgnoredErrors = "api/collection/ignored-errors";
    public const string Sources = "api/sources";
    public const string SourceById = "api/sources/{id}";
    public const string SourcesDetect = "api/sources/detect";
    public const string Export = "api/export";
    /// <summary>
    /// The constants ending in Parameter hold bare names such as dataSource, not paths.
    /// </summary>
    public const string DataSourceParameter = "dataSource";
    public const string Accounts = "api/accounts";
    public const string AccountById = "api/accounts/{id}";
    public const string AccountParameter = "account";
    public const string Limits = "api/limits";
    public const string Statusline = "api/statusline";
    public const string Providers = "api/providers";
    public const string ToolParameter = "tool";
    public const string ProviderParameter = "provider";

    /// <summary>
    /// The id is escaped with Uri.EscapeDataString, so "a/b" becomes "a%2Fb" and stays one path
    /// segment.
    /// </summary>
    public static string SessionDetailFor(string sessionId) => $"api/sessions/{Uri.EscapeDataString(sessionId)}";

    /// <summary>
    /// Numeric ids are inserted without escaping, so BudgetFor(7) gives "api/budgets/7".
    /// </summary>
    public static string BudgetFor(long id) => $"api/budgets/{id}";

    public static string SourceFor(long id) => $"api/sources/{id}";

    public static string AccountFor(long id) => $"api/accounts/{id}";
}
