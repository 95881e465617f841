using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Nota de valor nocional para custo debitado de um plano por assinatura. Renderiza
/// só quando o período (fonte de dados ≈ tool, ou, sem fonte, as tools conhecidas
/// da conta) atribui custo a um provider de subscrição — OpenAI Codex.
/// </summary>
public class NotionalNote : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private UsageApiClient Api { get; set; } = default!;
    [Inject] private DataSourceState State { get; set; } = default!;

    /// <summary>
    /// Providers de plano por assinatura. OpenAI Codex = ChatGPT Plus/Pro.
    /// </summary>
    private static readonly HashSet<string> SubscriptionProviders = new(StringComparer.Ordinal)
    {
        "openai-codex"
    };

    private bool HasScope => State.Current is not null || State.CurrentTool is not null;

    /// <summary>
    /// Tool escopado: a fonte escolhida (tool dela) ou o <c>currentTool</c> da sessão.
    /// Com tool sabido, esta é a regra — per-request, independente do catálogo de
    /// providers.
    /// </summary>
    private DataSourceTool? ScopeTool
    {
        get
        {
            // A chosen source id not found in Sources falls through to the session tool.
            if (State.Current is { } id
                && State.Sources.FirstOrDefault(s => s.Id == id) is { } source)
            {
                return source.Tool;
            }
            // Without a chosen source, the session tool name is parsed into the enum; an unknown
            // name yields no scope tool.
            return State.CurrentTool is { } tool && Enum.TryParse<DataSourceTool>(tool, out var parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// Tools com plano por assinatura.
    /// </summary>
    private static readonly HashSet<DataSourceTool> SubscriptionTools = new() { DataSourceTool.Codex };

    /// <summary>
    /// Aplica quando o período atribui custo a um provider de assinatura: provider
    /// escopado (fonte/tool) ou, sem escopo, qualquer provider de subscrição das
    /// fontes — que, sem escopo, cobrem a conta inteira.
    /// </summary>
    private bool Applies
    {
        get
        {
            if (!State.Loaded)
            {
                return false;
            }
            // A known subscription tool decides on its own, without consulting any provider list.
            if (ScopeTool is { } tool && SubscriptionTools.Contains(tool))
            {
                return true;
            }
            // Provider escopado: de subscrição por si ou, sem escopo, listado pelas
            // tools de subscrição das fontes.
            if (State.CurrentProvider is { } scopedProvider)
            {
                // A provider filter counts when it is a subscription provider itself or, with no
                // source or tool scope, when subscription-tool sources list it.
                return SubscriptionProviders.Contains(scopedProvider)
                    || (!HasScope && subscriptionToolProviders?.Contains(scopedProvider) == true);
            }
            // With no scope the sources cover the whole account, so any subscription-tool source
            // is enough.
            if (!HasScope && State.Sources.Any(s => SubscriptionTools.Contains(s.Tool)))
            {
                return true;
            }
            // Scoped providers stay null until their fetch succeeds, and the note stays hidden in
            // the meantime.
            var providers = HasScope ? scoped : State.Providers;
            return providers?.Any(p => SubscriptionProviders.Contains(p.Provider)) == true;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnChanged;
        State.ProvidersChanged += OnProvidersChanged;
        await State.EnsureLoadedAsync();
        await LoadScopeAsync();
    }

    private void OnProvidersChanged() => _ = InvokeAsync(StateHasChanged);

    private void OnChanged()
    {
        // Handlers may fire outside the renderer's context, so work is marshalled through
        // InvokeAsync.
        _ = InvokeAsync(async () =>
        {
            await LoadScopeAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Escopo com fonte: o catálogo global de providers (GetMetaAsync) não diz qual
    /// provedor tem atribuição naquela janela, então consulta os filtrados.
    /// </summary>
    private string scopedKey = "";

    private async Task LoadScopeAsync()
    {
        if (disposed || !State.Loaded)
        {
            return;
        }
        await LoadSubscriptionToolProvidersAsync();
        // Provider-filtered or unscoped views do not need the scoped provider list; Applies
        // answers them from other data.
        if (State.CurrentProvider is not null || !HasScope)
        {
            return;
        }
        // The key skips a refetch when neither the source nor the tool changed.
        var key = $"{State.Current}|{State.CurrentTool}";
        if (key == scopedKey)
        {
            return;
        }
        scopedKey = key;
        scoped = null;
        // A response is kept only if no newer scope request started and the component is still
        // alive.
        var mine = ++generation;
        var result = await Api.GetProvidersAsync(State.Current, State.CurrentTool);
        if (disposed || mine != generation)
        {
            return;
        }
        scoped = result.IsOk ? (result.Value?.Items ?? []) : null;

        if (!result.IsOk)
        {
            // Erro transitório: permite retentar na próxima mudança de estado.
            scopedKey = "";
        }
        StateHasChanged();
    }

    private IReadOnlyList<ProviderItem>? scoped;

    /// <summary>Tools sem fonte, cobertas pelo filtro de tool do catálogo de providers.</summary>
    private HashSet<string>? subscriptionToolProviders;
    private string subscriptionKey = "";
    private int subscriptionGeneration;
    private int generation;
    private bool disposed;

    private async Task LoadSubscriptionToolProvidersAsync()
    {
        // Tool providers are only needed when a provider filter is set without a source or tool
        // scope.
        var tools = State.CurrentProvider is null || HasScope
            ? new List<DataSourceTool>()
            : State.Sources.Where(s => SubscriptionTools.Contains(s.Tool)).Select(s => s.Tool).Distinct().ToList();
        if (tools.Count == 0)
        {
            // Bumping the generation makes any fetch still in flight discard its result.
            subscriptionGeneration++;
            subscriptionToolProviders = null;
            subscriptionKey = "";
            return;
        }
        var key = string.Join('|', tools);
        if (key == subscriptionKey)
        {
            return;
        }
        subscriptionKey = key;
        subscriptionToolProviders = null;
        var mine = ++subscriptionGeneration;
        HashSet<string> found = new(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            // One request per subscription tool; a failure or a newer generation abandons the
            // whole set, so a partial list is never stored.
            var result = await Api.GetProvidersAsync(null, tool.ToString());
            if (disposed || mine != subscriptionGeneration)
            {
                return;
            }
            if (!result.IsOk)
            {
                // Resetting the key allows a retry on the next change.
                subscriptionKey = "";
                return;
            }
            foreach (var item in result.Value?.Items ?? [])
            {
                found.Add(item.Provider);
            }
        }
        subscriptionToolProviders = found;
        StateHasChanged();
    }

    public void Dispose()
    {
        // Set before unsubscribing so loads already awaiting see it and stop.
        disposed = true;
        State.Changed -= OnChanged;
        State.ProvidersChanged -= OnProvidersChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Enquanto a carga não termina, `Loaded` é falso e nada aparece.
        if (Applies)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "note notional-note");
            __builder.AddContent(2, L["NotionalValueNote"]);
            __builder.CloseElement();
        }
    }
}
