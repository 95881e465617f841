using TokensUsage.Core.Ingestion;

namespace TokensUsage.Probe.Storage;

/// <summary>Counts of one upsert batch (see UsageRepository.UpsertEventsAsync).</summary>
public sealed record UpsertResult(int Inserted, int Updated, int Unchanged, int DuplicatesInOtherSources);

/// <summary>The cost columns of one event: nanodollars, status text and pricing table version.</summary>
public sealed record StoredCost(long? CostNanos, string Status, string? PricingVersion);

/// <summary>A recalculated cost for the stored event (data source, source, event key); null clears it.</summary>
public sealed record EventCostUpdate(long DataSourceId, string Source, string EventKey, StoredCost? Cost);

/// <summary>A stored event with its data source, and the pricing version it was stored with when read.</summary>
public sealed record SourcedEvent(long DataSourceId, UsageEvent Event, string? PreviousPricingVersion);
