/*
 * Renders the dashboard's pages and components on the shared WebTest fixture and checks two
 * things: the visible text and the HTTP calls recorded by Probe. Each test sets the address
 * through NavigationManager before rendering, so the component sees that address when it starts.
 * Data arrives asynchronously, so text and call checks that depend on loading are wrapped in
 * WaitForAssertion, which retries until they pass. Probe.Calls keeps every request in order, so
 * [^1] is always the most recent one.
 */
using System.Web;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Pages;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Tests;

/// <summary>
/// Each test gets its own fixture, so Probe's source list and call log start fresh for every test.
/// </summary>
public class PageTests : WebTest
{
    /// <summary>Each page of the sidebar (and an unknown address) opens through the app's router inside the layout.</summary>
    [Theory]
    [InlineData("", "OverviewTitle", "api/summary")]
    [InlineData("limites", "LimitsTitle", "api/limits")]
    [InlineData("detalhamento?dim=Project", "DimensionTitle_Project", "api/breakdown")]
    [InlineData("detalhamento?dim=Model", "DimensionTitle_Model", "api/breakdown")]
    [InlineData("detalhamento?dim=Tool", "DimensionTitle_Tool", "api/breakdown")]
    [InlineData("detalhamento?dim=Day", "DimensionTitle_Day", "api/breakdown")]
    [InlineData("detalhamento?dim=ToolProject", "DimensionTitle_ToolProject", "api/breakdown")]
    [InlineData("sessoes", "SessionsTitle", "api/sessions")]
    [InlineData("requisicoes?filter=FastMode", "ExpensiveFilter_FastMode", "api/requests/expensive")]
    [InlineData("orcamento", "BudgetsTitle", "api/budgets")]
    [InlineData("precos", "PricingTitle", "api/pricing")]
    [InlineData("coleta", "CollectionTitle", "api/collection/status")]
    [InlineData("nao-existe", "NotFoundTitle", "api/sources")]
    public void Page_opens_from_its_address(string address, string text, string call)
    {
        // Rendering App rather than the page sends the address through the router. The
        // "nao-existe" row expects the not-found text together with a call to api/sources, so the
        // sources call is made even when no page matches.
        Services.GetRequiredService<NavigationManager>().NavigateTo(address);
        var app = Render<App>();
        app.WaitForAssertion(() => Assert.Contains(Text(text), Shown(app)));
        app.WaitForAssertion(() => Assert.Contains(Probe.Calls, c => c.Path == call));
    }

    /// <summary>Every preset of the period selector reaches the Probe as a name it accepts.</summary>
    [Fact]
    public void Period_presets_send_names_the_Probe_knows()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        var selector = Render<PeriodSelector>(p => p.Add(x => x.Value, PeriodRange.Default));
        // Only the first four buttons of the .seg group are presets. Each click rewrites the
        // address, and its period value must parse as a PeriodPreset.
        for (var i = 0; i < 4; i++)
        {
            selector.FindAll(".seg button")[i].Click();
            var period = HttpUtility.ParseQueryString(new Uri(nav.Uri).Query)["period"];
            Assert.True(Enum.TryParse<PeriodPreset>(period, out _), period);
        }
        // Checks the labels as well as the names. Button i must read Text("Period_" + name) in the
        // order Today, Last7Days, MonthToDate, All.
        Assert.Equal(new[] { "Today", "Last7Days", "MonthToDate", "All" }.Select(p => Text($"Period_{p}")),
            selector.FindAll(".seg button").Take(4).Select(b => b.TextContent));
    }

    [Fact]
    public void Expensive_filters_reach_the_Probe_and_the_custom_period_is_checked_first()
    {
        var nav = Services.GetRequiredService<NavigationManager>();
        // Here from is later than to, which is an inverted custom range.
        nav.NavigateTo("requisicoes?from=2025-02-01&to=2025-01-01");
        var page = Render<ExpensiveRequests>();
        // The inverted-range message is formatted with 366 as its argument.
        page.WaitForAssertion(() => Assert.Contains(Text("PeriodErrorInverted", 366), Shown(page)));
        // Validation comes before loading: an invalid range shows the error and sends no request
        // for the list.
        Assert.DoesNotContain(Probe.Calls, c => c.Path == "api/requests/expensive");

        // Probe returns no rows for these filters, so each render ends on the empty-list title.
        foreach (var name in new[] { "CacheWrite1h", "HaikuOver100k", "All" })
        {
            nav.NavigateTo($"requisicoes?filter={name}");
            var list = Render<ExpensiveRequests>();
            list.WaitForAssertion(() => Assert.Contains(Text("ExpensiveEmptyTitle"), Shown(list)));
            // The filter must reach the end of the query string of the last request.
            Assert.EndsWith($"filter={name}", Probe.Calls[^1].Query);
        }
    }

    /// <summary>The sidebar's selectors: one tool hides the tool filter; a chosen source goes with the data calls.</summary>
    [Fact]
    public async Task Selectors_follow_the_sources_and_narrow_the_data_calls()
    {
        // Removes the source at index 1. The selector rendered next then shows no #tool-select
        // element.
        Probe.Sources.RemoveAt(1);
        var state = Services.GetRequiredService<DataSourceState>();
        await state.EnsureLoadedAsync();
        var tools = Render<ToolProviderSelector>();
        Assert.Empty(tools.FindAll("#tool-select"));

        Probe.Sources.Add(new(3, DataSourceTool.Pi, "Pi", "/p", DataSourceOrigin.Manual, true, true, 0, null));
        // A new DataSourceState on the same HttpClient loads the list again and sees the source
        // that was left plus the Pi one just added: 2 entries.
        var fresh = new DataSourceState(Services.GetRequiredService<HttpClient>());
        await fresh.EnsureLoadedAsync();
        Assert.Equal(2, fresh.Sources.Count);

        var sources = Render<DataSourceSelector>();
        // Captured before the selection changes. Picking source 1 and tool ClaudeCode must produce
        // a different FilterKey.
        var key = state.FilterKey;
        state.Select(1);
        state.SelectTool("ClaudeCode");
        Assert.NotEqual(key, state.FilterKey);
        // The API client takes the current selection from the DataSourceState in the container and
        // sends it as the query of a data call.
        await Services.GetRequiredService<UsageApiClient>().GetSummaryAsync(default);
        Assert.Equal("?dataSource=1&tool=ClaudeCode", Probe.Calls[^1].Query);
        Assert.NotNull(sources);
    }

    [Fact]
    public void Budgets_saves_a_budget_and_tells_the_alert()
    {
        var alerted = 0;
        // Counts Changed events so the test can require exactly one alert per save.
        Services.GetRequiredService<BudgetAlertState>().Changed += () => alerted++;
        var page = Render<Budgets>();
        page.Find("#budget-limit").Change("50");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains(Text("BudgetSaved"), Shown(page)));
        // The posted JSON must carry the limit under the camel-case name limitUsd.
        Assert.Contains(Probe.Calls, c => c.Method == HttpMethod.Post && c.Path == "api/budgets" && c.Body.Contains("\"limitUsd\":50"));
        Assert.Equal(1, alerted);
        // After saving, the list shows exactly one budget row.
        page.WaitForAssertion(() => Assert.Single(page.FindAll(".budget-row")));

        page.Find("#budget-limit").Change("1.234");
        page.Find("form").Submit();
        // No WaitForAssertion here: the message must be on the page as soon as Submit returns.
        Assert.Contains(Text("BudgetLimitInvalid"), Shown(page));
    }
}
