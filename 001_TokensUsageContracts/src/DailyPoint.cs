/*
 * Immutable record pairing one calendar date with its usage totals.
 */
namespace TokensUsage.Contracts;

using System;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record DailyPoint(
    DateOnly Date,
    UsageTotals Totals);
