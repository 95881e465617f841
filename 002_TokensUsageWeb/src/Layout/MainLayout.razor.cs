/*
 * Lays out the application shell and ties its main content to the shared DataSourceState service.
 * During initialization it subscribes to Changed and then awaits EnsureLoadedAsync. Each Changed
 * event queues a re-render on the renderer, and Dispose removes the handler. Until the state
 * reports Attempted, the main area shows a loading card instead of the routed page. After that,
 * Body is wrapped in a cascading value whose key comes from ScreenKey, which follows the source
 * filter on every route except "coleta".
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Layout;

/// <summary>
/// Sidebar con la navegación, el estado del sondeo, los selectores de fuente y de proveedor, el idioma y el
/// tema; área principal con skip-link y alerta de presupuesto. Mientras DataSourceState no ha intentado cargar
/// se muestra un estado de carga; después el estado se pasa en cascada con la clave ScreenKey, de modo que
/// cambiar de fuente vuelve a crear la página actual.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    // Orden de la sidebar. «Overview» solo se marca activo con coincidencia exacta (NavLinkMatch.All);
    // el resto por prefijo, para que sus subrutas también lo marquen.
    private static readonly NavItem[] NavItems =
    [
        new("", "NavOverview",
            "<rect x=\"3\" y=\"3\" width=\"7\" height=\"9\" rx=\"1.5\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"5\" rx=\"1.5\"></rect><rect x=\"14\" y=\"12\" width=\"7\" height=\"9\" rx=\"1.5\"></rect><rect x=\"3\" y=\"16\" width=\"7\" height=\"5\" rx=\"1.5\"></rect>",
            NavLinkMatch.All),
        new("limites", "NavLimits",
            "<path d=\"M3.3 17a9 9 0 1 1 17.4 0\"></path><path d=\"M12 14l4-4\"></path><circle cx=\"12\" cy=\"14\" r=\"1.2\"></circle>"),
        new("detalhamento", "NavBreakdown",
            "<path d=\"M21 12a9 9 0 1 1-9-9v9z\"></path><path d=\"M15 3.5A9 9 0 0 1 20.5 9H15z\"></path>"),
        new("sessoes", "NavSessions",
            "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><path d=\"M12 7v5l3 2\"></path>"),
        new("requisicoes", "NavExpensiveRequests",
            "<path d=\"M3 17l6-6 4 4 8-8\"></path><path d=\"M15 7h6v6\"></path>"),
        new("orcamento", "NavBudgets",
            "<path d=\"M3 7a2 2 0 0 1 2-2h12v2\"></path><rect x=\"3\" y=\"7\" width=\"18\" height=\"13\" rx=\"2\"></rect><circle cx=\"16.5\" cy=\"13.5\" r=\"1.2\"></circle>"),
        new("precos", "NavPricing",
            "<path d=\"M3 12V4a1 1 0 0 1 1-1h8l9 9-9 9z\"></path><circle cx=\"7.5\" cy=\"7.5\" r=\"1.3\"></circle>"),
        new("coleta", "NavCollection",
            "<path d=\"M3 12h4l3-8 4 16 3-8h4\"></path>"),
    ];

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private DataSourceState DataSources { get; set; } = default!;

    /// <summary>
    /// The handler is attached before awaiting the load, so a Changed raised while loading still
    /// re-renders the layout.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        DataSources.Changed += OnSourcesChanged;
        await DataSources.EnsureLoadedAsync();
    }

    /// <summary>
    /// InvokeAsync dispatches StateHasChanged onto the renderer's synchronization context, so the
    /// handler works whichever thread raises Changed; the returned task is discarded.
    /// </summary>
    private void OnSourcesChanged() => _ = InvokeAsync(StateHasChanged);

    // Clave del contenido principal: en la página de colecta no depende del filtro de fuente.
    private string ScreenKey => IsCollectionPage ? "" : DataSources.FilterKey;

    /// <summary>
    /// The route is compared without base URI, query, fragment or surrounding slashes and ignoring
    /// case. For example, "Coleta/?tab=1" cuts at index 7 to "Coleta/", trims to "Coleta" and
    /// matches, while "coleta/x" does not.
    /// </summary>
    private bool IsCollectionPage
    {
        get
        {
            var path = Navigation.ToBaseRelativePath(Navigation.Uri);
            var end = path.IndexOfAny(['?', '#']);
            var route = (end < 0 ? path : path[..end]).Trim('/');
            return string.Equals(route, "coleta", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Removing the handler stops DataSourceState from calling StateHasChanged on a layout that is
    /// no longer rendered.
    /// </summary>
    public void Dispose() => DataSources.Changed -= OnSourcesChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "skip-link");
        builder.AddAttribute(2, "href", "#main");
        builder.AddContent(3, L["SkipToContent"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "app-shell");

        builder.OpenElement(7, "nav");
        builder.AddAttribute(8, "class", "app-nav");
        builder.AddAttribute(9, "aria-label", L["MainNavigation"].Value);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "app-brand");
        builder.AddMarkupContent(12, "<svg width=\"26\" height=\"26\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><ellipse cx=\"12\" cy=\"6\" rx=\"7\" ry=\"3\"></ellipse>\r\n                <path d=\"M5 6v6c0 1.7 3.1 3 7 3s7-1.3 7-3V6\"></path>\r\n                <path d=\"M5 12v6c0 1.7 3.1 3 7 3s7-1.3 7-3v-6\"></path></svg>\r\n            ");
        builder.OpenElement(13, "span");
        builder.AddContent(14, L["AppName"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "ul");
        builder.AddAttribute(17, "class", "app-nav-list");
        // Every item reuses sequence numbers 18 to 35 because they identify source positions, not
        // loop iterations; the diff matches list items by their order in NavItems.
        foreach (var item in NavItems)
        {
            builder.OpenElement(18, "li");
            builder.OpenComponent<NavLink>(19);
            builder.AddComponentParameter(20, "href", item.Href);
            builder.AddComponentParameter(21, "Match", item.Match);
            // The fragment captures this iteration's item, so each link renders its own icon and
            // label.
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(23, "svg");
                content.AddAttribute(24, "width", "18");
                content.AddAttribute(25, "height", "18");
                content.AddAttribute(26, "viewBox", "0 0 24 24");
                content.AddAttribute(27, "fill", "none");
                content.AddAttribute(28, "stroke", "currentColor");
                content.AddAttribute(29, "stroke-width", "1.8");
                content.AddAttribute(30, "stroke-linecap", "round");
                content.AddAttribute(31, "stroke-linejoin", "round");
                content.AddAttribute(32, "aria-hidden", "true");
                // The MarkupString cast inserts IconMarkup as raw SVG child elements instead of
                // escaped text, inside the shared svg wrapper built above.
                content.AddContent(33, (MarkupString)item.IconMarkup);
                content.CloseElement();
                content.AddMarkupContent(34, "\r\n                        ");
                // LabelKey is a resource key, so the label is looked up in the current culture on
                // every render.
                content.AddContent(35, L[item.LabelKey].Value);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n        ");

        builder.OpenComponent<ProbeStatus>(37);
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\r\n        ");
        builder.OpenComponent<DataSourceSelector>(39);
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\r\n        ");
        builder.OpenComponent<ToolProviderSelector>(41);
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\r\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "app-nav-controls");
        builder.OpenComponent<CultureSelector>(45);
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\r\n            ");
        builder.OpenComponent<ThemeSelector>(47);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n\r\n    ");

        builder.OpenElement(49, "main");
        builder.AddAttribute(50, "id", "main");
        builder.AddAttribute(51, "class", "app-main");
        // A tabindex of -1 lets the "#main" skip link move focus onto the main element, which is
        // not focusable by default.
        builder.AddAttribute(52, "tabindex", "-1");
        // BudgetAlert sits outside the keyed cascade, so a change of source filter does not
        // recreate it.
        builder.OpenComponent<BudgetAlert>(53);
        builder.CloseComponent();

        // While Attempted is false, Body is not rendered at all, so no page is built before the
        // sources have been requested.
        if (DataSources.Attempted)
        {
            builder.OpenComponent<CascadingValue<DataSourceState>>(54);
            builder.AddComponentParameter(55, "Value", DataSources);
            // With IsFixed true, the cascade does not track the value for changes. Descendants
            // receive the same DataSourceState object once, and they are rebuilt only through the
            // key below.
            builder.AddComponentParameter(56, "IsFixed", true);
            builder.AddComponentParameter(57, "ChildContent", (RenderFragment)(content => content.AddContent(58, Body)));
            // When ScreenKey changes, Blazor discards the keyed component and its whole subtree
            // and builds new instances, so the page starts again with fresh state. On "coleta" the
            // key stays "", so changing the filter there keeps the page.
            builder.SetKey(ScreenKey);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "state-card is-loading");
            builder.AddAttribute(62, "role", "status");
            builder.AddAttribute(63, "aria-busy", "true");
            builder.AddMarkupContent(64, "<span class=\"spinner\" aria-hidden=\"true\"></span>\r\n                ");
            builder.OpenElement(65, "span");
            builder.AddContent(66, L["Loading"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Match defaults to Prefix, so only entries that pass NavLinkMatch.All, here the overview,
    /// need exact matching.
    /// </summary>
    private sealed record NavItem(
        string Href,
        string LabelKey,
        string IconMarkup,
        NavLinkMatch Match = NavLinkMatch.Prefix);
}
