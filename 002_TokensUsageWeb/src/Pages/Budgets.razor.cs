using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TokensUsage.Contracts;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

// Orçamentos: panorama para criar, editar e excluir limites de gasto. O formulário de criar/editar
// fica acima da lista, nunca dentro dela.
//
// Só um orçamento por vez é editado ou fica em confirmação de exclusão. Depois de abrir a edição, pedir
// a confirmação ou excluir, o foco vai ao campo de limite, ao botão de confirmar ou ao título da lista.
[Route("/orcamento")]
public partial class Budgets : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    // Avisado quando esta página salva ou exclui um orçamento.
    [Inject] private BudgetAlertState AlertState { get; set; } = null!;
    [Inject] private UsageFormat Format { get; set; } = null!;
    [Inject] private UsageApiClient Api { get; set; } = null!;

    private ApiResult<BudgetListResponse>? result;
    // Pastas oferecidas no campo de pasta do formulário.
    private IReadOnlyList<ProjectItem> projects = [];
    private CancellationTokenSource? cts;
    private int generation;

    private bool submitting;
    private long? editingId;
    private long? confirmingId;

    private BudgetScope scope = BudgetScope.Global;
    private BudgetPeriod period = BudgetPeriod.Monthly;
    private string projectPath = "";
    private string limitText = "";
    private string? limitError;
    private string? projectError;
    private string? formError;
    private string? listMessage;
    private bool savedMessage;
    private bool removedMessage;

    private ElementReference listHeading;
    private ElementReference limitInput;
    private ElementReference confirmButton;
    private bool focusLimit;
    private bool focusConfirm;
    private bool focusHeading;

    /// <summary>Escolhas do campo de pasta: as pastas conhecidas, mais as dos orçamentos listados e a do
    /// orçamento em edição.</summary>
    private List<ProjectOption> ProjectOptions()
    {
        List<string> paths = [.. projects.Select(p => p.Path)];

        // Adds paths that appear only in listed budgets or in the form itself, so a budget whose
        // folder is not in the known list can still be shown and edited; empty paths and ordinal
        // duplicates are skipped.
        foreach (string? path in (result?.Value?.Items ?? Array.Empty<BudgetItem>()).Select(i => i.ProjectPath).Append(projectPath))
            if (!string.IsNullOrEmpty(path) && !paths.Contains(path, StringComparer.Ordinal))
                paths.Add(path);

        // Quando duas pastas têm o mesmo nome, o rótulo mostra o caminho para distinguir as escolhas.
        Dictionary<string, string> names = paths.ToDictionary(p => p, NameOf);
        // A name shared by two or more paths falls back to the full path; e.g. two folders both
        // named "api" are labelled by their paths, while a unique name keeps its short label.
        return paths.Select(p => new ProjectOption(p, names.Values.Count(n => n == names[p]) > 1
            ? p
            : names[p])).ToList();
    }

    /// <summary>
    /// Lookup order: the known folder name, then the name carried by a listed budget, then the raw
    /// path.
    /// </summary>
    private string NameOf(string path)
        => projects.FirstOrDefault(p => p.Path == path)?.Name
        ?? result?.Value?.Items.FirstOrDefault(i => i.ProjectPath == path)?.ProjectName
        ?? path;

    protected override async Task OnInitializedAsync()
    {
        // As pastas só alimentam o campo de pasta do formulário, então não atrasam a lista de orçamentos.
        Task projectsTask = LoadProjectsAsync();
        await LoadAsync(showLoading: false);   // os orçamentos aparecem direto, sem o texto "Carregando…"
        await projectsTask;
    }

    private async Task LoadProjectsAsync()
    {
        ApiResult<ProjectListResponse> result = await Api.GetBudgetProjectsAsync(default);
        projects = result.IsOk ? result.Value.Items : Array.Empty<ProjectItem>();
    }

    private async Task LoadAsync(bool showLoading)
    {
        // Cancels the previous list request so only one runs at a time; a slower earlier reply is
        // dropped on cancellation instead of overwriting newer data.
        cts?.Cancel();
        cts?.Dispose();
        cts = new CancellationTokenSource();
        // Each load takes a new number; a reply is kept only if no later load started meanwhile,
        // so out-of-order replies never replace a fresher list.
        int mine = ++generation;

        if (showLoading)
        {
            result = null;
            StateHasChanged();   // esvazia já as listas antigas, para não ficarem ali enquanto o texto de carregando aparece
        }

        ApiResult<BudgetListResponse> r;
        try
        {
            r = await Api.GetBudgetsAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load leaves the current list untouched.
            return;
        }

        if (mine == generation)
            result = r;
    }

    // Voltar a Global limpa a pasta escolhida.
    private void PickScope(BudgetScope value)
    {
        scope = value;
        projectError = null;
        if (value == BudgetScope.Global)
            projectPath = "";
    }

    /// <summary>Abre a edição de um orçamento nos campos acima da lista e fecha a confirmação de
    /// exclusão que estivesse aberta.</summary>
    private void Edit(BudgetItem item)
    {
        editingId = item.Id;
        scope = item.Scope;
        period = item.Period;
        projectPath = item.ProjectPath ?? "";
        // Formatted in the current culture with up to eight decimals, so the text reparses with
        // the same culture in TryParseLimit.
        limitText = item.LimitUsd.ToString("0.########", CultureInfo.CurrentCulture);
        formError = limitError = projectError = null;
        savedMessage = removedMessage = false;
        confirmingId = null;
        focusLimit = true;
    }

    private void ResetForm()
    {
        editingId = null;
        scope = BudgetScope.Global;
        period = BudgetPeriod.Monthly;
        projectPath = "";
        limitText = "";
        formError = limitError = projectError = null;
        savedMessage = false;
    }

    private void AskDelete(long id)
    {
        confirmingId = id;
        listMessage = null;
        removedMessage = false;
        focusConfirm = true;
    }

    private void CancelDelete() => confirmingId = null;

    /// <summary>Aceita um valor positivo, na cultura corrente, com no máximo duas casas decimais.</summary>
    private bool TryParseLimit(out decimal value)
    {
        value = 0m;
        return !string.IsNullOrWhiteSpace(limitText)
            && decimal.TryParse(limitText.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out value)
            && value > 0
            && decimal.Round(value, 2) == value;   // valores além da 2ª casa decimal são recusados
    }

    private async Task SaveAsync()
    {
        // Blocks a second save or delete while a request is in flight.
        if (submitting) return;
        savedMessage = removedMessage = false;
        formError = limitError = projectError = null;

        if (scope == BudgetScope.Project && string.IsNullOrEmpty(projectPath))
            projectError = "BudgetProjectRequired";
        if (!TryParseLimit(out decimal limit))
            limitError = "BudgetLimitInvalid";
        // Both field errors are collected before returning, so the user sees every invalid field
        // at once.
        if (limitError is not null || projectError is not null) return;

        submitting = true;
        ApiResult<BudgetItem> r;
        try
        {
            r = await Api.SaveBudgetAsync(
                new BudgetUpsertRequest(scope, scope == BudgetScope.Project ? projectPath : null, period, limit), default);
        }
        finally
        {
            // Reset in finally so a thrown request does not leave the form locked.
            submitting = false;
        }

        switch (r.Status)
        {
            case ApiStatus.Ok:
                // Limpa o formulário, recarrega a lista e avisa que os orçamentos mudaram.
                ResetForm();
                savedMessage = true;
                await LoadAsync(showLoading: false);
                AlertState.NotifyChanged();
                break;
            case ApiStatus.BadRequest:
                // Prefers the server's problem detail when there is one, falling back to a generic
                // refusal text.
                formError = string.IsNullOrWhiteSpace(r.ProblemDetail)
                    ? L["BudgetSaveRefused"].Value
                    : r.ProblemDetail;
                break;
            default:
                formError = L["BudgetSaveFailed"].Value;
                break;
        }
    }

    private async Task DeleteAsync(long id)
    {
        if (submitting) return;
        submitting = true;
        listMessage = null;
        ApiResult<BudgetItem> r;
        try
        {
            r = await Api.DeleteBudgetAsync(id, default);
        }
        finally
        {
            submitting = false;
        }

        // NotFound counts as success: the budget is already gone, so the list is reloaded the same
        // way.
        if (r.Status is ApiStatus.Ok or ApiStatus.NotFound)
        {
            confirmingId = null;
            // Clears the form if it held the budget just removed, so a later save does not target
            // a deleted id.
            if (editingId == id)
                ResetForm();   // excluiu um orçamento que estava aberto para editar
            removedMessage = true;
            await LoadAsync(showLoading: false);
            AlertState.NotifyChanged();
            focusHeading = true;
        }
        else
        {
            listMessage = L["BudgetDeleteFailed"].Value;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Priority when several flags are set: limit field, then confirm button, then list
        // heading.
        ElementReference? target = focusLimit ? limitInput : focusConfirm ? confirmButton : (focusHeading ? listHeading : null);
        // Flags are cleared before focusing so each request focuses once and not on every later
        // render.
        focusLimit = focusConfirm = focusHeading = false;
        if (target is { } t)
            try { await t.FocusAsync(); } catch (Microsoft.JSInterop.JSException) { } catch (InvalidOperationException) { }
    }

    private string Name(BudgetItem item)
        => item.Scope != BudgetScope.Project
            ? L["BudgetGlobalName"].Value
            : (string.IsNullOrWhiteSpace(item.ProjectName) ? item.ProjectPath ?? "" : item.ProjectName);

    private string Status(BudgetItem item)
    {
        if (item.Level == BudgetLevel.Exceeded)
        {
            // Excess is spent minus limit, e.g. 130 spent on a 100 limit shows 30.
            string excess = Format.Usd(item.SpentUsd - item.LimitUsd);
            return item.ExceededOn is { } on
                ? L["BudgetOverSince", excess, Format.Date(on)].Value
                : L["BudgetOver", excess].Value;
        }

        return L["BudgetRemaining", Format.Usd(item.LimitUsd - item.SpentUsd)].Value;
    }

    private static string Pct(decimal ratio)
        => (Math.Clamp(ratio, 0m, 1m) * 100m).ToString("0.##", CultureInfo.InvariantCulture);

    public void Dispose()
    {
        // Cancels any pending list request when the page goes away.
        cts?.Cancel();
        cts?.Dispose();
    }

    private sealed record ProjectOption(string Path, string Label);
}
