/*
 * Immutable record holding a date range and the daily usage points listed for it.
 */
namespace TokensUsage.Contracts;

using System;
using System.Collections.Generic;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record TimeSeriesResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DailyPoint> Points);
