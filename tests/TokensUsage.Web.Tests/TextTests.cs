/*
 * Checks the dashboard's localized texts by wrapping the container's string localizer in a
 * recorder that notes every key the pages ask for. One test renders every route in pt-BR and in en
 * and requires each looked-up key to exist in that culture's own resources. Keys with an open
 * prefix are exempt, because they are built from values the Probe sends. Another test formats
 * every placeholder text in both cultures and requires each pt-BR argument index to appear in the
 * result. A last test checks the label UsageLabels gives to tool breakdown rows.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Tests;

/// <summary>The dashboard's texts (SharedResource.resx, pt-BR, and SharedResource.en.resx) as the pages look them up.</summary>
public class TextTests : WebTest
{
    // Keys built from a value the Probe sends (a model id, an error code, ...) fall back to that value.
    private static readonly string[] OpenPrefixes = ["Model_", "Effort_", "Speed_", "Variant_", "Provider_", "CostComponent_", "CostReason_", "CollectionError_", "BackupError_", "ProviderNote_"];
    /// <summary>
    /// Gathers every key name looked up during a test, duplicates included.
    /// </summary>
    private readonly ConcurrentBag<string> lookedUp = [];

    /// <summary>
    /// Replaces the localizer registration with the recorder around the real StringLocalizer, so
    /// pages rendered afterwards resolve the recording one.
    /// </summary>
    public TextTests() =>
        Services.AddSingleton<IStringLocalizer<SharedResource>>(sp =>
            new Recording(new StringLocalizer<SharedResource>(sp.GetRequiredService<IStringLocalizerFactory>()), lookedUp));

    private IStringLocalizer<SharedResource> Texts => Services.GetRequiredService<IStringLocalizer<SharedResource>>();

    /// <summary>Every page, rendered in either culture, finds each of its texts in that culture's own resources.</summary>
    [Theory]
    [InlineData("pt-BR")]
    [InlineData("en")]
    public void Every_page_finds_each_text_it_looks_up_in_its_culture(string culture)
    {
        // Resource lookup follows the UI culture and formatting follows the culture, so both are
        // set.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo(culture);
        var nav = Services.GetRequiredService<NavigationManager>();
        foreach (var address in new[] { "", "limites", "detalhamento", "sessoes", "sessoes/s1", "requisicoes", "orcamento", "precos", "coleta", "nao-existe" })
        {
            nav.NavigateTo(address);
            var app = Render<App>();
            // Waits until no element is still loading, so keys looked up only after data arrives
            // are recorded before the check.
            app.WaitForAssertion(() => Assert.Empty(app.FindAll(".is-loading")));
        }
        // false keeps only the keys the current culture itself defines, not ones inherited from a
        // parent culture.
        var own = Texts.GetAllStrings(false).Select(s => s.Name).ToHashSet();
        // Guards against an empty recording, which would let the next assertion pass on nothing.
        Assert.Contains("OverviewTitle", lookedUp);
        Assert.DoesNotContain(lookedUp, k => !own.Contains(k) && !OpenPrefixes.Any(k.StartsWith));
    }

    /// <summary>Each formatted text shows, in both cultures, every argument that its pt-BR text takes.</summary>
    [Fact]
    public void Formatted_texts_show_their_arguments_in_both_cultures()
    {
        CultureInfo.CurrentUICulture = new CultureInfo("pt-BR");
        // The pt-BR texts decide which keys take arguments: any value containing "{" followed by a
        // digit.
        var formatted = Texts.GetAllStrings(false).Where(s => Regex.IsMatch(s.Value, @"\{\d")).ToList();
        Assert.NotEmpty(formatted);
        // Five distinct marked arguments, «0» to «4», so each placeholder index can be found in
        // the output. The regex reads only a single digit.
        var args = Enumerable.Range(0, 5).Select(i => (object)$"«{i}»").ToArray();
        foreach (var culture in new[] { "pt-BR", "en" })
        {
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            foreach (var text in formatted)
            {
                var shown = Texts[text.Name, args].Value;
                // A translation that drops a placeholder used by its pt-BR text fails here, and
                // the message names the culture, the key and the output.
                foreach (Match m in Regex.Matches(text.Value, @"\{(\d)"))
                    Assert.True(shown.Contains($"«{m.Groups[1].Value}»"), $"{culture} {text.Name}: {shown}");
            }
        }
    }

    [Theory]
    [InlineData(BreakdownDimension.Tool)]
    [InlineData(BreakdownDimension.ToolProject)]
    public void Breakdown_rows_by_tool_show_the_tool_name(BreakdownDimension dimension) =>
        Assert.Equal(Text("SourceTool_ClaudeCode"), Services.GetRequiredService<UsageLabels>().Row(dimension, new BreakdownRow("ClaudeCode", null, null!, 1m)));

    /// <summary>
    /// Both indexers forward to the real localizer and note the key's name. GetAllStrings is not
    /// recorded, so listing a culture's keys adds nothing to lookedUp.
    /// </summary>
    private sealed class Recording(IStringLocalizer inner, ConcurrentBag<string> lookedUp) : IStringLocalizer<SharedResource>
    {
        public LocalizedString this[string name] => Note(inner[name]);

        public LocalizedString this[string name, params object[] arguments] => Note(inner[name, arguments]);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => inner.GetAllStrings(includeParentCultures);

        private LocalizedString Note(LocalizedString text)
        {
            lookedUp.Add(text.Name);
            return text;
        }
    }
}
