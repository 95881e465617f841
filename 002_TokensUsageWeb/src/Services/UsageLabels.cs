using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;

namespace TokensUsage.Web.Services;

/// <summary>
/// Todo rótulo que olha para a pessoa passa por aqui e não pelo valor cru: valores
/// canônicos viram a palavra da cultura ativa, ids de modelo viram o nome da marca e
/// chave desconhecida segue crua, como a entregou o agregador.
/// </summary>
public sealed partial class UsageLabels(IStringLocalizer<SharedResource> localizer)
{
    /// <summary>Chave canônica estável da linha do agente principal; o rótulo exibido vem do localizador.</summary>
    public const string MainAgentKey = "main";

    private readonly IStringLocalizer<SharedResource> localizer = localizer;

    public string NotInformed => localizer["NotInformed"].Value;

    /// <summary>
    /// O modelo pelo id quando ele é reconhecido (<c>claude-sonnet-4-6</c> vira
    /// "Sonnet 4.6"), desconhecido passa cru, vazio vira "não informado".
    /// </summary>
    public string Model(string model)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return NotInformed;
        }

        // An explicit resource entry wins over the pattern below, so a model name can be
        // overridden per culture without touching code.
        var localized = localizer["Model_" + model];
        if (!localized.ResourceNotFound)
        {
            return localized.Value;
        }

        // Only ids matching the full pattern are rewritten; for example claude-opus-4-1 gives
        // "Opus 4.1". Dated suffixes or other vendors fail the anchors and pass through unchanged.
        var match = ModelIdPattern().Match(model);
        return match.Success
            ? $"{char.ToUpperInvariant(match.Groups["family"].Value[0])}{match.Groups["family"].Value[1..]} {match.Groups["major"].Value}.{match.Groups["minor"].Value}"
            : model;
    }

    /// <summary>
    /// These four lookups build the key from the enum name, so renaming an enum member needs a
    /// matching resource key in each culture.
    /// </summary>
    public string Dimension(BreakdownDimension dimension) => localizer["Dimension_" + dimension].Value;

    public string DimensionTitle(BreakdownDimension dimension) => localizer["DimensionTitle_" + dimension].Value;

    public string DimensionColumn(BreakdownDimension dimension) => localizer["DimensionColumn_" + dimension].Value;

    public string DimensionNote(BreakdownDimension dimension) => localizer["DimensionNote_" + dimension].Value;

    /// <summary>
    /// Rótulo de uma linha segundo a dimensão da tabela: linha sem chave fica "não informada",
    /// cada dimensão traduz sua chave canônica e as de chave livre usam o rótulo que o
    /// agregador publica.
    /// </summary>
    public string Row(BreakdownDimension dimension, BreakdownRow row) => string.IsNullOrWhiteSpace(row.Key) ? NotInformed : dimension switch
    {
        BreakdownDimension.Agent when row.Key == MainAgentKey => localizer["MainAgent"].Value,
        BreakdownDimension.Model => Model(row.Key),
        BreakdownDimension.Effort => Translated("Effort_", row.Key),
        BreakdownDimension.Speed => Translated("Speed_", row.Key),
        BreakdownDimension.Tool or BreakdownDimension.ToolProject => Translated("SourceTool_", row.Key),
        _ => string.IsNullOrWhiteSpace(row.Label) ? row.Key : row.Label,
    };

    /// <summary>
    /// O recorte de segunda fileira, aninhado dentro da linha que abriu. A fileira sem chave na
    /// dimensão de branch recebe a palavra "sem branch", e a sem chave das demais dimensões segue
    /// sem informação. O agente principal se lê pela chave.
    /// </summary>
    public string Child(BreakdownDimension dimension, BreakdownRow child)
    {
        if (string.IsNullOrWhiteSpace(child.Key))
        {
            // Only the Project dimension (whose children are branches) gets its own empty-key word here; Row has no such case, so
            // the same blank key reads differently at the first level.
            return dimension == BreakdownDimension.Project ? localizer["NoBranch"].Value : NotInformed;
        }

        if (dimension == BreakdownDimension.Agent && child.Key == MainAgentKey)
        {
            return localizer["MainAgent"].Value;
        }

        // Nested rows use the aggregator label or raw key; unlike Row, model, effort and speed
        // keys are not translated at this level.
        return string.IsNullOrWhiteSpace(child.Label) ? child.Key : child.Label;
    }

    public string Project(BreakdownRow row) =>
        string.IsNullOrWhiteSpace(row.Key)
            ? localizer["NoProject"].Value
            : string.IsNullOrWhiteSpace(row.Label) ? row.Key : row.Label;

    public string Project(string name) => string.IsNullOrWhiteSpace(name) ? localizer["NoProject"].Value : name;

    public string Variant(string variant) => Translated("Variant_", variant);

    public string Provider(string provider) => Translated("Provider_", provider);

    public string Flag(RequestFlag flag) => localizer["Flag_" + flag].Value;

    private string Translated(string prefix, string key)
    {
        var localized = localizer[prefix + key];
        // A missing resource returns the raw key, not the localizer's fallback text, so unknown
        // values from the aggregator stay readable.
        return localized.ResourceNotFound ? key : localized.Value;
    }

    [GeneratedRegex(@"^claude-(?<family>opus|sonnet|haiku)-(?<major>\d{1,2})-(?<minor>\d{1,2})$")]
    private static partial Regex ModelIdPattern();
}
