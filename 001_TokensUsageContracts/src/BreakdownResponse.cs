/*
 * Immutable records that describe usage split along one dimension over a date range, where each
 * row can hold child rows and so form a tree.
 */
namespace TokensUsage.Contracts;

using System;
using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record BreakdownRow(
    string Key,
    string Label,
    UsageTotals Totals,
    decimal Share,
    IReadOnlyList<BreakdownRow>? Children = null);

public sealed record BreakdownResponse(
    BreakdownDimension Dimension,
    DateOnly From,
    DateOnly To,
    UsageTotals Totals,
    IReadOnlyList<BreakdownRow> Rows);
