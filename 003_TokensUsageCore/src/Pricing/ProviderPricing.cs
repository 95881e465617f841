/*
 * Turns a provider's pricing JSON into a price table and answers which price applies to a model at
 * a given instant. Load and Parse deserialize into the private file-shape classes at the end, then
 * Build checks the fields in a fixed order and throws a PricingException at the first rule that
 * fails. The peak schedule is built before the models because model peak_rates need it, and
 * overlaps and the name map are checked only after every entry has been validated on its own. Find
 * then uses the name map to turn an alias or a dated name into a canonical id, and scans that id's
 * entries, which the constructor sorted by start date.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TokensUsage.Core.Pricing;

/// <summary>
/// A provider's price table: what to charge, from which date, and for which model names.
/// Several entries may share an <see cref="ModelPrice.Id"/>; each holds one
/// interval of the model's price history, so a record's cost is computed with the price in
/// force at its timestamp.
/// </summary>
public sealed partial class ProviderPricing
{
    /// <summary>
    /// Maps each canonical id to itself and each alias to its id, with ordinal comparison, so
    /// "Claude-X" and "claude-x" are different names.
    /// </summary>
    private readonly Dictionary<string, string> _canonicalByName;
    /// <summary>
    /// Entries per id, ascending by ValidFrom, so Find can take the first active one without
    /// sorting again.
    /// </summary>
    private readonly Dictionary<string, List<ModelPrice>> _byModel;

    /// <summary>
    /// Private, so every instance comes from Build; the arguments have already passed the overlap
    /// and alias checks there.
    /// </summary>
    private ProviderPricing(
        string provider,
        string version,
        string source,
        DateOnly checkedOn,
        string notes,
        PricingModifiers modifiers,
        PeakSchedule? peak,
        IReadOnlyList<ModelPrice> models,
        Dictionary<string, string> canonicalByName)
    {
        Provider = provider;
        Version = version;
        Source = source;
        CheckedOn = checkedOn;
        Notes = notes;
        Modifiers = modifiers;
        Peak = peak;
        Models = models;
        _canonicalByName = canonicalByName;
        // Validity ranges of one id never overlap, so ordering the group by start date
        // also orders every range end; the first active range is the match.
        _byModel = models
            .GroupBy(m => m.Id, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(m => m.ValidFrom).ToList(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Matches ^[a-z][a-z0-9_-]*$; Version and Source are never blank, and Notes is "" when the
    /// file has none.
    /// </summary>
    public string Provider { get; }
    public string Version { get; }
    public string Source { get; }
    public DateOnly CheckedOn { get; }
    public string Notes { get; }
    /// <summary>
    /// The geo multiplier is 1 when the file does not set one.
    /// </summary>
    public PricingModifiers Modifiers { get; }
    /// <summary>
    /// Null when the file has no peak_schedule; models can then have no peak_rates.
    /// </summary>
    public PeakSchedule? Peak { get; }
    /// <summary>
    /// Entries in file order; several may share one id, one per price interval.
    /// </summary>
    public IReadOnlyList<ModelPrice> Models { get; }

    /// <summary>All entries whose validity window contains <paramref name="instant"/>, sorted by id.</summary>
    public IReadOnlyList<ModelPrice> ActiveAt(DateTimeOffset instant) =>
        Models.Where(m => m.IsActiveAt(instant)).OrderBy(m => m.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// The entry in force for <paramref name="model"/> at <paramref name="instant"/>, also when
    /// <paramref name="model"/> is an alias or a <c>name-YYYYMMDD</c> form. When
    /// <paramref name="knownModel"/> is <c>false</c>, nothing in the file is named after the
    /// model; when it is <c>true</c> but the method returns <c>null</c>, the model is known but
    /// unpriced at that instant.
    /// </summary>
    public ModelPrice? Find(string model, DateTimeOffset instant, out bool knownModel)
    {
        // Exact names are tried first, and then the name with a trailing -YYYYMMDD removed.
        var id = ResolveId(model);
        if (id is null || !_byModel.TryGetValue(id, out var entries))
        {
            // Both an unresolved name and a missing id report the model as unknown.
            knownModel = false;
            return null;
        }

        knownModel = true;
        // If no entry of the id is active at the instant (before the first range, after a closed
        // last one, or in a gap), the result is null while knownModel stays true.
        return entries.FirstOrDefault(m => m.IsActiveAt(instant));
    }

    private string? ResolveId(string model)
    {
        // An alias that itself ends in a date is found here, before any suffix is removed.
        if (_canonicalByName.TryGetValue(model, out var id))
        {
            return id;
        }

        // `-YYYYMMDD` is part of the dated model names (claude-haiku-4-5-20251001).
        if (model.Length > "-YYYYMMDD".Length
            && model[^9] == '-'
            && DateOnly.TryParseExact(model[^8..], "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _)
            && _canonicalByName.TryGetValue(model[..^9], out id))
        {
            return id;
        }

        // Neither the exact name nor the name without its date is known.
        return null;
    }

    /// <summary>
    /// Parse a pricing JSON stream. Unknown members are ignored so a record written by a later
    /// version still prices against today's numbers. Any grammar or rule violation is a
    /// <see cref="PricingException"/>.
    /// </summary>
    public static ProviderPricing Load(Stream json)
    {
        // Only JsonException is wrapped here; a PricingException from Build passes through
        // unchanged, and other exceptions, such as stream read errors, propagate.
        try
        {
            // A JSON document that is just null deserializes to null, which Build reports as an
            // empty file.
            var file = JsonSerializer.Deserialize<ProviderFile>(json, Options);
            return Build(file);
        }
        catch (JsonException exception)
        {
            throw new PricingException("Invalid pricing JSON: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Same as Load, but for a string in memory.
    /// </summary>
    public static ProviderPricing Parse(string json)
    {
        try
        {
            var file = JsonSerializer.Deserialize<ProviderFile>(json, Options);
            return Build(file);
        }
        catch (JsonException exception)
        {
            throw new PricingException("Invalid pricing JSON: " + exception.Message, exception);
        }
    }

    // Unknown members are ignored, so a file written for a newer version of the format
    // still prices today's records.
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// A lower-case letter first, then lower-case letters, digits, '_' or '-': "anthropic" passes,
    /// while "Anthropic" and "1x" fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9_-]*$")]
    private static partial System.Text.RegularExpressions.Regex ProviderNameRegex();

    /// <summary>
    /// Exact lower-case three-letter keys under ordinal comparison, so "Mon" and "monday" are
    /// rejected.
    /// </summary>
    private static readonly Dictionary<string, DayOfWeek> DayNames = new(StringComparer.Ordinal)
    {
        ["mon"] = DayOfWeek.Monday,
        ["tue"] = DayOfWeek.Tuesday,
        ["wed"] = DayOfWeek.Wednesday,
        ["thu"] = DayOfWeek.Thursday,
        ["fri"] = DayOfWeek.Friday,
        ["sat"] = DayOfWeek.Saturday,
        ["sun"] = DayOfWeek.Sunday
    };

    private static ProviderPricing Build(ProviderFile? file)
    {
        if (file is null)
        {
            throw new PricingException("The pricing file is empty.");
        }

        if (file.Provider is null || !ProviderNameRegex().IsMatch(file.Provider))
        {
            throw new PricingException("Field 'provider' must be a lower-case provider name.");
        }

        if (string.IsNullOrWhiteSpace(file.Version))
        {
            throw new PricingException("Field 'version' is missing.");
        }

        if (string.IsNullOrWhiteSpace(file.Source))
        {
            throw new PricingException("Field 'source' is missing.");
        }

        // checked_on is required; a missing value fails the parse and names the field.
        var checkedOn = ParseDate(file.CheckedOn, "checked_on");
        var modifiers = BuildModifiers(file.Modifiers);
        // The peak schedule is optional, but every rule applies once it is present.
        var peak = file.PeakSchedule is null ? null : BuildPeak(file.PeakSchedule);
        // A missing models array gives an empty table, not an error; each model is told whether
        // the raw file set inference_geo_us, not whether its value differs from 1.
        var models = (file.Models ?? [])
            .Select(m => BuildModel(m, file.Modifiers?.InferenceGeoUs is not null, peak))
            .ToList();
        // Run after each entry is built, so an overlap is reported only for entries that are
        // otherwise valid.
        CheckValidity(models);
        // Built after the overlap check, so alias errors appear only when the price history is
        // consistent.
        var names = BuildNames(models);
        return new ProviderPricing(file.Provider, file.Version, file.Source, checkedOn, file.Notes ?? "",
            modifiers, peak, models, names);
    }

    /// <summary>A rates block in USD per million tokens; cache_write_5m and cache_write_1h come together or not at all.</summary>
    private static (RateSet Rates, bool HasCacheWrite) ToRates(RateFile? file, string field)
    {
        if (file is null)
        {
            throw new PricingException("Field '" + field + "' is missing.");
        }

        // input and output are required; NonNegative throws when either is absent.
        var input = NonNegative(file.Input, field + ".input");
        var output = NonNegative(file.Output, field + ".output");
        // cache_read is optional and is priced at 0 when absent.
        var cacheRead = file.CacheRead is null ? 0m : NonNegative(file.CacheRead, field + ".cache_read");
        // Exactly one of the two set, for example only cache_write_5m, is rejected.
        if ((file.CacheWrite5m is null) != (file.CacheWrite1h is null))
        {
            throw new PricingException("Field '" + field + "' must have both cache_write_5m and cache_write_1h, or neither.");
        }

        // The flag tells an absent cache-write price apart from a price of 0, since both store 0
        // in the RateSet.
        var hasCacheWrite = file.CacheWrite5m is not null;
        var write5m = hasCacheWrite ? NonNegative(file.CacheWrite5m, field + ".cache_write_5m") : 0m;
        var write1h = hasCacheWrite ? NonNegative(file.CacheWrite1h, field + ".cache_write_1h") : 0m;
        return (new RateSet(input, output, cacheRead, write5m, write1h), hasCacheWrite);
    }

    /// <summary>
    /// The geo multiplier is 1 when absent and must be above 0 when present; the web-search price
    /// stays null when absent, which is not the same as 0.
    /// </summary>
    private static PricingModifiers BuildModifiers(ModifiersFile? file) =>
        new(
            file?.InferenceGeoUs is null ? 1m : Positive(file.InferenceGeoUs, "modifiers.inference_geo_us"),
            file?.WebSearchUsdPer1000 is null ? null : NonNegative(file.WebSearchUsdPer1000, "modifiers.web_search_usd_per_1000"));

    /// <summary>
    /// "mon"..."sun" in UTC, each window <c>from</c>-inclusive and <c>to</c>-exclusive, written
    /// as HH:mm clock times that do not wrap past midnight.
    /// </summary>
    private static PeakSchedule BuildPeak(PeakFile file)
    {
        // A null or empty days list is rejected.
        if (file.Days is not { Count: > 0 })
        {
            throw new PricingException("Invalid peak_schedule: 'days' must list at least one day (mon..sun).");
        }

        var days = new List<DayOfWeek>();
        foreach (var name in file.Days)
        {
            // A null element is rejected too; the message then shows an empty name.
            if (name is null || !DayNames.TryGetValue(name, out var day))
            {
                throw new PricingException("Invalid peak_schedule: unknown day '" + name + "' (use mon, tue, wed, thu, fri, sat, sun).");
            }

            // A repeated day, such as ["mon","mon"], is rejected.
            if (days.Contains(day))
            {
                throw new PricingException("Invalid peak_schedule: day '" + name + "' is repeated.");
            }

            days.Add(day);
        }

        if (file.WindowsUtc is not { Count: > 0 })
        {
            throw new PricingException("Invalid peak_schedule: 'windows_utc' must list at least one window.");
        }

        var windows = new List<PeakWindow>();
        foreach (var window in file.WindowsUtc)
        {
            // Times must match HH:mm exactly: "09:00" parses but "9:00" does not, and a missing
            // from or to fails as well.
            if (!TimeOnly.TryParseExact(window.From, "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var from)
                || !TimeOnly.TryParseExact(window.To, "HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var to))
            {
                throw new PricingException("Invalid peak_schedule: window times must be in HH:mm format (UTC).");
            }

            // Rejects zero-length windows and windows that would wrap past midnight, such as
            // 22:00-02:00.
            if (to <= from)
            {
                throw new PricingException(
                    $"Invalid peak_schedule: window {window.From}-{window.To} must end after it starts.");
            }

            windows.Add(new PeakWindow(from, to));
        }

        // Once sorted by start, any overlap shows up between neighbours: 09:00-12:00 and
        // 12:00-14:00 touch and pass, while 09:00-12:00 and 11:30-13:00 fail.
        windows.Sort((a, b) => a.From.CompareTo(b.From));
        for (var i = 1; i < windows.Count; i++)
        {
            if (windows[i].From < windows[i - 1].To)
            {
                throw new PricingException("Invalid peak_schedule: windows overlap.");
            }
        }

        // The windows are handed over sorted by start time.
        return new PeakSchedule(days, windows);
    }

    private static ModelPrice BuildModel(ModelFile m, bool hasGeoModifier, PeakSchedule? peak)
    {
        // A missing or blank id is checked first, because every later message names the model by
        // its id.
        if (string.IsNullOrWhiteSpace(m.Id))
        {
            throw new PricingException("A model entry has no 'id'.");
        }

        // long_prompt is read only so it can be rejected; any value at all triggers this error.
        if (m.LongPrompt is not null)
        {
            throw new PricingException(
                "Model '" + m.Id + "' uses 'long_prompt', which is no longer supported; use 'prompt_tiers'.");
        }

        var from = ParseDate(m.ValidFrom, m.Id + ".valid_from");
        // A missing valid_to leaves the entry open-ended; a valid_to equal to valid_from is
        // rejected, because the end is exclusive.
        DateOnly? to = m.ValidTo is null ? null : ParseDate(m.ValidTo, m.Id + ".valid_to");
        if (to is not null && to <= from)
        {
            throw new PricingException(
                $"Model '{m.Id}' has valid_to {to:yyyy-MM-dd} not after valid_from {from:yyyy-MM-dd}.");
        }

        // us_multiplier is allowed only when the file itself sets inference_geo_us.
        var usMultiplier = m.UsMultiplier ?? false;
        if (usMultiplier && !hasGeoModifier)
        {
            throw new PricingException("Model '" + m.Id + "' sets us_multiplier but the file has no modifiers.inference_geo_us.");
        }

        // The base rates decide whether the model has cache-write prices; fast, tier and peak
        // rates must agree with that.
        var (rates, hasCacheWrite) = ToRates(m.Rates, m.Id + ".rates");
        RateSet? fast = null;
        if (m.Fast is not null)
        {
            fast = SameCacheWrite(ToRates(m.Fast, m.Id + ".fast"), hasCacheWrite, m.Id + ".fast");
        }

        var tiers = new List<PromptTier>();
        foreach (var tier in m.PromptTiers ?? [])
        {
            // "is not > 0" rejects a missing value as well as zero or a negative number.
            if (tier.AboveTokens is not > 0)
            {
                throw new PricingException("Model '" + m.Id + "' prompt_tiers.above_tokens must be positive.");
            }

            // Thresholds must rise strictly: 200000 followed by 200000, or by 100000, is rejected.
            if (tiers.Count > 0 && tier.AboveTokens.Value <= tiers[^1].ThresholdTokens)
            {
                throw new PricingException("Model '" + m.Id + "' prompt_tiers must be in strictly ascending order of above_tokens.");
            }

            tiers.Add(new PromptTier(tier.AboveTokens.Value,
                SameCacheWrite(ToRates(tier.Rates, m.Id + ".prompt_tiers.rates"), hasCacheWrite,
                    m.Id + ".prompt_tiers.rates")));
        }

        RateSet? peakRates = null;
        if (m.PeakRates is not null)
        {
            if (peak is null)
            {
                throw new PricingException("Model '" + m.Id + "' has peak_rates but the file has no peak_schedule.");
            }

            // A model can vary its price by time of day or by prompt size, not both.
            if (tiers.Count > 0)
            {
                throw new PricingException("Model '" + m.Id + "' cannot combine peak_rates with prompt_tiers.");
            }

            peakRates = SameCacheWrite(ToRates(m.PeakRates, m.Id + ".peak_rates"), hasCacheWrite,
                m.Id + ".peak_rates");
        }

        return new ModelPrice(
            m.Id,
            from,
            to,
            usMultiplier,
            rates,
            fast,
            tiers,
            peakRates,
            [.. m.Aliases ?? []],
            hasCacheWrite,
            string.IsNullOrWhiteSpace(m.Note) ? null : m.Note,
            m.NeedsVerification ?? false);
    }

    /// <summary>No two entries of one model may be in force together: cost needs one price.</summary>
    private static void CheckValidity(List<ModelPrice> models)
    {
        foreach (var group in models.GroupBy(m => m.Id, StringComparer.Ordinal))
        {
            // Sorted by start, each entry must close no later than the next one begins: an entry
            // ending 2025-01-01 followed by one from 2025-01-01 passes, while an open-ended entry
            // followed by any other fails. Two entries with the same start always fail, because a
            // ValidTo must lie after its own start.
            var entries = group.OrderBy(m => m.ValidFrom).ToList();
            for (var i = 1; i < entries.Count; i++)
            {
                var previous = entries[i - 1];
                if (previous.ValidTo is not null && previous.ValidTo <= entries[i].ValidFrom)
                {
                    continue; // [from, to) then [entries[i].ValidFrom, ...)
                }

                throw new PricingException(
                    $"Model '{group.Key}' has overlapping validity ranges: "
                    + $"{previous.ValidFrom:yyyy-MM-dd} and {entries[i].ValidFrom:yyyy-MM-dd}.");
            }
        }
    }

    /// <summary>
    /// Canonical ids mapped to themselves; aliases map to their canonical id. An alias that is
    /// empty, lists its own id, or collides with another model's id or alias is rejected.
    /// </summary>
    private static Dictionary<string, string> BuildNames(List<ModelPrice> models)
    {
        // Every id is registered before any alias, so an alias that matches another model's id is
        // caught whatever the order of models.
        var canonical = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in models.Select(m => m.Id).Distinct(StringComparer.Ordinal))
        {
            canonical[id] = id;
        }

        foreach (var m in models)
        {
            foreach (var alias in m.Aliases)
            {
                if (string.IsNullOrWhiteSpace(alias))
                {
                    throw new PricingException("Model '" + m.Id + "' has an empty alias.");
                }

                // The same alias listed again by an entry of the same id (another interval of its
                // history) is accepted, because it maps to that id.
                if (canonical.TryGetValue(alias, out var taken) && taken != m.Id)
                {
                    throw new PricingException(
                        $"Model '{m.Id}' has an alias '{alias}' that collides with '{taken}'.");
                }

                // An alias equal to its own id passes the collision check, because the id maps to
                // itself, so it is rejected here.
                if (alias == m.Id)
                {
                    throw new PricingException("Model '" + m.Id + "' lists its own id as an alias.");
                }

                canonical[alias] = m.Id;
            }
        }

        return canonical;
    }

    /// <summary>
    /// A null text fails the parse and gives the same format message as malformed text.
    /// </summary>
    private static DateOnly ParseDate(string? text, string field)
    {
        if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value))
        {
            throw new PricingException("Field '" + field + "' must be a date in yyyy-MM-dd format.");
        }

        return value;
    }

    private static decimal Positive(decimal? value, string field)
    {
        // Rejects a missing value as well as zero or a negative number.
        if (value is null or <= 0m)
        {
            throw new PricingException("Field '" + field + "' must be positive.");
        }

        return value.Value;
    }

    private static decimal NonNegative(decimal? value, string field)
    {
        // Used for required fields, so an absent value counts as missing, not as zero.
        if (value is null)
        {
            throw new PricingException("Field '" + field + "' is missing.");
        }

        if (value < 0m)
        {
            throw new PricingException("Field '" + field + "' must not be negative.");
        }

        return value.Value;
    }

    private static RateSet SameCacheWrite((RateSet Rates, bool HasCacheWrite) parsed, bool expected, string field)
    {
        // expected comes from the base rates, so a tier that adds cache-write prices the base
        // lacks, or drops ones it has, is rejected.
        if (parsed.HasCacheWrite != expected)
        {
            throw new PricingException("Field '" + field + "' must have cache_write_* rates exactly when the model's rates do.");
        }

        return parsed.Rates;
    }

    // --- JSON shape -------------------------------------------------------

    private sealed class ProviderFile
    {
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
        [JsonPropertyName("checked_on")] public string? CheckedOn { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("modifiers")] public ModifiersFile? Modifiers { get; set; }
        [JsonPropertyName("peak_schedule")] public PeakFile? PeakSchedule { get; set; }
        /// <summary>
        /// Null when the key is absent; Build then treats the model list as empty.
        /// </summary>
        [JsonPropertyName("models")] public List<ModelFile>? Models { get; set; }
    }

    private sealed class ModifiersFile
    {
        /// <summary>
        /// Stored as decimal so prices keep the exact digits written in the file.
        /// </summary>
        [JsonPropertyName("inference_geo_us")] public decimal? InferenceGeoUs { get; set; }
        [JsonPropertyName("web_search_usd_per_1000")] public decimal? WebSearchUsdPer1000 { get; set; }
    }

    private sealed class PeakFile
    {
        [JsonPropertyName("days")] public List<string>? Days { get; set; }
        [JsonPropertyName("windows_utc")] public List<WindowFile>? WindowsUtc { get; set; }
    }

    private sealed class WindowFile
    {
        [JsonPropertyName("from")] public string? From { get; set; }
        [JsonPropertyName("to")] public string? To { get; set; }
    }

    private sealed class ModelFile
    {
        [JsonPropertyName("id")] public string? Id { get; set; }
        [JsonPropertyName("valid_from")] public string? ValidFrom { get; set; }
        [JsonPropertyName("valid_to")] public string? ValidTo { get; set; }
        [JsonPropertyName("us_multiplier")] public bool? UsMultiplier { get; set; }
        [JsonPropertyName("aliases")] public List<string>? Aliases { get; set; }
        [JsonPropertyName("note")] public string? Note { get; set; }
        [JsonPropertyName("needs_verification")] public bool? NeedsVerification { get; set; }
        [JsonPropertyName("rates")] public RateFile? Rates { get; set; }
        [JsonPropertyName("fast")] public RateFile? Fast { get; set; }
        [JsonPropertyName("prompt_tiers")] public List<TierFile>? PromptTiers { get; set; }
        [JsonPropertyName("peak_rates")] public RateFile? PeakRates { get; set; }
        /// <summary>
        /// JsonElement accepts any JSON shape, so a long_prompt of any form is detected.
        /// </summary>
        [JsonPropertyName("long_prompt")] public JsonElement? LongPrompt { get; set; }
    }

    private sealed class TierFile
    {
        /// <summary>
        /// A long, so thresholds beyond the int range are accepted.
        /// </summary>
        [JsonPropertyName("above_tokens")] public long? AboveTokens { get; set; }
        [JsonPropertyName("rates")] public RateFile? Rates { get; set; }
    }

    private sealed class RateFile
    {
        [JsonPropertyName("input")] public decimal? Input { get; set; }
        [JsonPropertyName("output")] public decimal? Output { get; set; }
        [JsonPropertyName("cache_read")] public decimal? CacheRead { get; set; }
        [JsonPropertyName("cache_write_5m")] public decimal? CacheWrite5m { get; set; }
        [JsonPropertyName("cache_write_1h")] public decimal? CacheWrite1h { get; set; }
    }
}
