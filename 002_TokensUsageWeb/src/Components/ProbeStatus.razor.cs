using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Indicador discreto do probe na barra lateral: estado
/// online/offline, versão curta (<see cref="UsageFormat.ShortVersion"/>) e
/// aparelho. Consulta <c>api/health</c> na montagem e uma vez a
/// cada <c>probeRefreshMs</c> — 30 s por omissão, configurável por query,
/// com mínimo de 250 ms.
/// </summary>
public class ProbeStatus : ComponentBase, IDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(30);
    private const int MinIntervalMs = 250;

    private readonly CancellationTokenSource cts = new();
    private HealthResponse? health;
    private bool failed;

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    /// <summary>
    /// Offline wins over any earlier health value, since a failed check does not clear it.
    /// </summary>
    private string StatusClass =>
        failed ? "is-offline" : health is null ? "is-checking" : "is-online";

    /// <summary>Versão completa, mostrada no <c>title</c> do estado; null antes
    /// do primeiro sinal válido.</summary>
    private string? FullVersion => health?.Version;

    // checking → online(version, device) | offline,
    // conforme consultas concluídas. Antes do 1º sinal válido mostra “checking”.
    private string StatusText => failed
        ? L["ProbeOffline"]
        : health is null
            ? L["ProbeChecking"]
            : L["ProbeOnline", UsageFormat.ShortVersion(health.Version), health.DeviceName];

    protected override async Task OnInitializedAsync()
    {
        var token = cts.Token;
        var interval = ReadInterval();
        // The first check is awaited so the initial state is known before the loop starts; the
        // loop is not awaited, so initialization finishes and the component renders.
        await CheckAsync(token);
        // The loop runs on its own until the token is cancelled in Dispose.
        _ = RefreshLoopAsync(interval, token);
    }

    private TimeSpan ReadInterval()
    {
        // Lê `probeRefreshMs` da query do endereço corrente.
        foreach (var pair in new Uri(Navigation.Uri).Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            // NumberStyles.None accepts only digits, so a sign, spaces or an overflowing value
            // fails to parse and the next pair or the 30 s default is used.
            if (kv.Length == 2 && kv[0] == "probeRefreshMs"
                && int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out var ms))
            {
                // Mínimo de 250 ms.
                return TimeSpan.FromMilliseconds(Math.Max(ms, MinIntervalMs));
            }
        }
        return DefaultInterval;
    }

    private async Task RefreshLoopAsync(TimeSpan interval, CancellationToken token)
    {
        // The first tick comes one interval after this point, so with the default the second check
        // lands 30 s after the first one.
        using var timer = new PeriodicTimer(interval);
        try
        {
            // Cada tick re-renderiza o indicador com o resultado da consulta.
            while (await timer.WaitForNextTickAsync(token))
            {
                await CheckAsync(token);
                // Skips re-rendering once the component is being disposed.
                if (!token.IsCancellationRequested)
                    StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // Página desmontada.
        }
    }

    private async Task CheckAsync(CancellationToken token)
    {
        try
        {
            health = await Http.GetFromJsonAsync<HealthResponse>(
                "api/health", ContractsJsonContext.Default.HealthResponse, token);
            // A JSON null body counts as offline instead of leaving the indicator on checking.
            failed = health is null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The previous health and failed values are kept; nothing renders after disposal.
            return; // Página desmontada — encerrado limpo.
        }
        catch (Exception ex) when (ex is HttpRequestException
            or JsonException or NotSupportedException or TaskCanceledException)
        {
            // Any other exception type is not caught and surfaces from the loop or from
            // initialization.
            failed = true;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "probe-box");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "role", "status");
        builder.AddAttribute(4, "class", "probe-status " + StatusClass);
        builder.AddAttribute(5, "title", FullVersion);
        builder.AddMarkupContent(6, "<span class=\"probe-dot\" aria-hidden=\"true\"></span>\n");
        builder.OpenElement(7, "span");
        builder.AddContent(8, StatusText);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    public void Dispose()
    {
        // Cancelling stops both the timer wait and any request still in flight.
        cts.Cancel();
        cts.Dispose();
    }
}
