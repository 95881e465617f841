/*
 * Renders the collection status page as a hand-built Blazor render tree and keeps it current. A
 * timer queues a poll every five seconds, and each owner action calls the usage API, then reloads
 * some mix of the status snapshot, the configured-source list and the account list. Overlapping
 * actions are kept apart by separate flags: busy for source mutations, accountBusy for account
 * mutations, ignoreBusy for ignoring errors and scanning for scan requests. A second click while
 * one of these is in flight is dropped, not queued. Each handler writes its outcome into a
 * feedback field and, where the markup it changed held focus, raises a focus flag that
 * OnAfterRenderAsync consumes after the next render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using TokensUsage.Contracts;
using TokensUsage.Web.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Pages;

/// <summary>
/// Local overview of the data source folders read on the owner's own machine: what each collector
/// has read (running / up to date / with errors), the probe, backups, the statusline setup and the
/// linked accounts. It refreshes on its own while open so the owner sees the work advance as it runs.
/// Focus moves to a result when it appears or changes rather than being taken back from the owner
/// while they type.
/// </summary>
[Route("/coleta")]
public partial class CollectionStatus : ComponentBase, IDisposable
{
    /// <summary>
    /// Used for the clipboard call in CopySnippetAsync. Element focus in OnAfterRenderAsync goes
    /// through ElementReference.FocusAsync instead of a direct call on this runtime.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Every visible string comes from this localizer. Many keys are built at run time by
    /// concatenation, such as "CollectionState_" plus an enum name, so renaming an enum member
    /// changes which resource is looked up. BackupText and ErrorText check ResourceNotFound so that
    /// a composed key with no entry falls back to other wording.
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedResource> L { get; set; } = default!;

    /// <summary>
    /// Formats the numbers, dates, currency, percentages and plurals on the page. Plural takes a
    /// resource key and a count, as in the backup count and the detected-source message.
    /// </summary>
    [Inject]
    private UsageFormat Format { get; set; } = default!;

    [Inject]
    private DataSourceState DataSources { get; set; } = default!;

    /// <summary>
    /// Every call passes token. Each result carries an ApiStatus that the handlers branch on: Ok,
    /// NotFound, BadRequest, Conflict and Unavailable are treated specially, and everything else
    /// falls to a generic message.
    /// </summary>
    [Inject]
    private UsageApiClient Api { get; set; } = default!;

    /// <summary>The copy feedback next to the snippet: the failure notice the owner is shown when
    /// the browser refuses the copy, or the confirmation of a successful one. Empty until used.</summary>
    private string? copyMessage;

    /// <summary>
    /// Asks the browser to copy the settings snippet, then sets copyMessage to a confirmation or a
    /// failure line. The polite live region beside the Copy button announces it. The JS function's
    /// boolean answer picks the wording, so a copy the browser refuses is reported as a failure
    /// even when no exception is thrown.
    /// </summary>
    private async Task CopySnippetAsync(string command)
    {
        bool copied;
        // Only JSException is caught here. Any other exception from the interop call propagates to
        // the event handler.
        try
        {
            // The text sent comes from the same Snippet call that fills the code block, so the
            // pasted JSON matches what is on screen. Example: a command C:\tools\sl.cmd "x" goes
            // out as C:\\tools\\sl.cmd \"x\" inside the JSON string. Backslashes are doubled
            // first, so the backslash added before each quote is not doubled again.
            copied = await JS.InvokeAsync<bool>("tokensUsageClipboard.copy", Snippet(command));
        }
        catch (JSException)
        {
            copied = false; // the clipboard could not be reached; say so, never show the snippet as copied
        }

        // The localizer returns a LocalizedString, which converts implicitly to the string field.
        // The line stays until the next copy attempt replaces it.
        copyMessage = L[copied ? "StatuslineCopied" : "StatuslineCopyFailed"];
    }

    /// <summary>
    /// The settings snippet as the owner pastes it into Claude's settings file. The command is
    /// escaped where it is embedded in JSON (<c>\\</c> before <c>\"</c>, so a backslash is not
    /// written twice), and nothing else is inserted.
    /// </summary>
    private static string Snippet(string command)
        => "\"statusLine\": {\n"
           + "  \"type\": \"command\",\n"
           + $"  \"command\": \"{command.Replace("\\", @"\\").Replace("\"", @"\""")}\"\n"
           + "}";

    /// <summary>
    /// Used as both the first delay and the repeat period of the poll timer. The first background
    /// refresh comes five seconds after the page opens and then every five seconds.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Retention shown when a source reports no CleanupPeriodDays of its own. The retention card
    /// then uses the default wording instead of the custom one.
    /// </summary>
    private const int DefaultCleanupDays = 30;

    /// <summary>
    /// Upper bound on a label after trimming. It applies to source renames, account renames and the
    /// add form's optional label. The rename forms also require at least one character, while the
    /// add form accepts an empty label and sends null.
    /// </summary>
    private const int MaxLabelLength = 40;

    /// <summary>
    /// Owned by the page and cancelled in Dispose, so API calls still running when the owner leaves
    /// the page are cancelled through token.
    /// </summary>
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// The latest collection status response, passed to ApiStateView. Null means a first or retried
    /// read is in progress. LoadAsync stores a failed response here only on a non-silent read.
    /// </summary>
    private ApiResult<CollectionStatusResponse>? result;
    /// <summary>
    /// The configured-source list. Besides the sources table, it feeds ShowNoUsageRecognized,
    /// SourceLabels and the before/after count in DetectAsync. Null renders a loading line, and a
    /// non-Ok result renders an error line with a retry button.
    /// </summary>
    private ApiResult<DataSourceListResponse>? sourcesResult;
    /// <summary>
    /// The account list. AccountLabel also reads it for the account column of the sources table,
    /// which shows a dash when the list is missing or lacks the id.
    /// </summary>
    private ApiResult<AccountListResponse>? accountsResult;
    /// <summary>
    /// Copied from cts once in the constructor, so every API call receives the same token.
    /// </summary>
    private readonly CancellationToken token;
    /// <summary>
    /// Created in OnInitializedAsync and disposed first in Dispose, so no new poll is queued after
    /// the page is gone.
    /// </summary>
    private System.Threading.Timer? timer;
    /// <summary>
    /// Incremented by every LoadAsync call. A response is applied only if no later LoadAsync
    /// started while it was being awaited.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set for the duration of a scan request. It disables the toolbar scan button and every
    /// per-error Rescan button, and makes ScanAsync ignore a second request.
    /// </summary>
    private bool scanning;
    private bool polling;

    /// <summary>
    /// The confirmation of the last on-demand scan request: none yet, the probe has it, or it could
    /// not be delivered. The feedback line reads this, so the owner never sees a confirmation for a
    /// scan that was refused.
    /// </summary>
    private ScanMessage scanMessage;

    private enum ScanMessage
    {
        None,
        Requested,
        Failed,
    }

    /// <summary>Confirmations and failures for the four source-management forms above.</summary>
    private string? sourceMessage;

    /// <summary>
    /// Shown as an alert below the sources table. Toggle, remove and detect failures write it;
    /// rename and add failures use their own field errors instead.
    /// </summary>
    private string? sourceError;

    /// <summary>True while any source mutation is in flight, so no forms overlap.</summary>
    private bool busy;

    /// <summary>True while a detection run is in flight, so its button shows what is happening.</summary>
    private bool detecting;

    /// <summary>True while the exact-folder form is saving, so its button shows what is happening.</summary>
    private bool adding;

    /// <summary>
    /// Id of the source row whose label cell shows the inline rename form, or null when none is
    /// open. StartRename and AskRemove each clear the other's id, so a row never shows both inline
    /// forms.
    /// </summary>
    private long? renamingId;
    /// <summary>
    /// Text of the inline rename field, updated on every input event. It is trimmed and
    /// length-checked only on submit.
    /// </summary>
    private string renameText = "";
    /// <summary>
    /// Field error under the rename input. While set, the input is marked aria-invalid and
    /// described by the error span.
    /// </summary>
    private string? renameError;

    /// <summary>
    /// Id of the source row showing the removal confirmation group, or null when none is open.
    /// </summary>
    private long? confirmingId;

    /// <summary>
    /// Tool chosen in the exact-folder form. It is kept between submissions, whereas path and label
    /// are emptied after a successful add.
    /// </summary>
    private DataSourceTool addTool = DataSourceTool.ClaudeCode;
    /// <summary>
    /// Raw path text. AddAsync trims it and refuses an empty result before any request is sent.
    /// </summary>
    private string addPath = "";
    /// <summary>
    /// Optional label text. An empty trimmed value is sent as null, and the success message then
    /// uses the server's label or the path.
    /// </summary>
    private string addLabel = "";
    /// <summary>
    /// Error line of the exact-folder form. It is set for a missing path, an overlong label or a
    /// refused create, and it is added to the path input's aria-describedby.
    /// </summary>
    private string? addError;

    /// <summary>The inline rename field, focused once it mounts for the row being renamed.</summary>
    private ElementReference renameInput;

    /// <summary>The row-removal confirmation button; focus follows here when the confirmation opens.</summary>
    private ElementReference confirmButton;

    /// <summary>The "detect sources" button, focused after a removal, so the owner's place is not
    /// lost.</summary>
    private ElementReference detectButton;

    /// <summary>The Rename button of the row last renamed, so focus returns to it once the form
    /// cancels or saves.</summary>
    private ElementReference renameButton;

    /// <summary>The id of the row whose Rename button is bound to the ref above, so focus returns
    /// to the control the form actually replaced.</summary>
    private long? renameButtonRowId;

    /// <summary>Focus request for <see cref="renameInput"/> after a fresh Rename.</summary>
    private bool focusRename;

    /// <summary>Focus request for <see cref="confirmButton"/> after a fresh Remove.</summary>
    private bool focusConfirm;

    /// <summary>Focus request for <see cref="detectButton"/> after a removal.</summary>
    private bool focusDetect;

    /// <summary>Focus request for the Rename button that returns after the Rename form closes.</summary>
    private bool focusRenameButton;

    /// <summary>True while an account settings mutation or its row-level refetch is in flight, so
    /// every account row and account form controls stay stable against overlapping sends.</summary>
    private bool accountBusy;

    /// <summary>The account whose select was last changed and the value the 5-second poll must still
    /// show for it while that save / busy refetch is unresolved. Selects are uncontrolled DOM
    /// elements, so a reload-triggered rerender would otherwise restore the stale pre-change
    /// selection.</summary>
    private long planShownId;

    /// <summary>
    /// Pending plan value shown for planShownId. It is non-null only from the parse check in
    /// ChangePlanAsync until that method's finally block.
    /// </summary>
    private string? planShown;

    /// <summary>True when a plan change was ignored because an account mutation was already in
    /// progress; arms the post-busy resync in <see cref="ResyncIgnoredPlanChangeAsync"/>.</summary>
    private bool planIgnored;

    /// <summary>True while the busy-ignore path forces one blank select paint, so the
    /// uncontrolled select follows the fresh view model of the request just ignored.</summary>
    private bool planBlank;

    /// <summary>True when the "another change is still in progress" notice was shown, so it can
    /// clear the moment the blocking operation releases accountBusy.</summary>
    private bool planBusyNotice;

    /// <summary>
    /// Id of the account row whose label cell shows the inline rename form, or null when none is
    /// open.
    /// </summary>
    private long? accountRenamingId;

    /// <summary>
    /// Account rename field text. On submit it is trimmed and must be 1 to MaxLabelLength
    /// characters long.
    /// </summary>
    private string accountRenameText = "";

    /// <summary>
    /// Field error under the account rename input, also wired to the input's aria-invalid and
    /// aria-describedby.
    /// </summary>
    private string? accountRenameError;

    /// <summary>
    /// Success line in the accounts live region. ClearAccountFeedback empties it whenever a rename,
    /// reset edit or plan change starts.
    /// </summary>
    private string? accountMessage;

    /// <summary>
    /// Alert below the accounts table. It holds stale-account and failed-update lines, and also the
    /// busy notice that ClearPlanBusyNotice may later remove.
    /// </summary>
    private string? accountError;

    /// <summary>The inline account-rename field, focused once it mounts for the row being renamed.</summary>
    private ElementReference accountRenameInput;

    /// <summary>The Rename button of the account row last renamed, focused after the inline rename
    /// cancels or saves, so the owner's place is not lost.</summary>
    private ElementReference accountRenameButton;

    /// <summary>The id of the account row whose Rename button is bound to the ref above,
    /// so focus returns to the control the form actually replaced.</summary>
    private long? accountButtonRowId;

    /// <summary>
    /// Id of the account row whose reset cell shows the weekly-reset form, or null when none is
    /// open.
    /// </summary>
    private long? accountResetEditingId;

    /// <summary>
    /// Day chosen in the reset form as a DayOfWeek number: 0 is Sunday and 6 is Saturday.
    /// </summary>
    private int accountResetDay;

    /// <summary>
    /// Raw value of the time input, kept as text and parsed by TryParseResetTime only when the form
    /// is saved.
    /// </summary>
    private string accountResetTime = "00:00";

    /// <summary>
    /// Field error of the weekly-reset form, also added to the time input's aria-describedby.
    /// </summary>
    private string? accountResetError;

    /// <summary>The inline weekly-reset select, focused once it mounts for the row being edited.</summary>
    private ElementReference accountResetDaySelect;

    /// <summary>The Reset button of the account row last edited, focused after the inline reset form
    /// cancels or saves, so the owner's place is not lost.</summary>
    private ElementReference accountResetButton;

    /// <summary>The id of the account row whose Reset button is bound to the ref above, so focus
    /// returns to the control the form actually replaced.</summary>
    private long? accountResetButtonRowId;

    /// <summary>Focus request for <see cref="accountResetDaySelect"/> after a fresh edit is opened.</summary>
    private bool focusAccountReset;

    /// <summary>Focus request for <see cref="accountResetButton"/> after the inline form closes.</summary>
    private bool focusAccountResetButton;

    /// <summary>Focus request for <see cref="accountRenameInput"/> after a fresh inline rename.</summary>
    private bool focusAccountRename;

    /// <summary>Focus request for <see cref="accountRenameButton"/> after the inline form closes.</summary>
    private bool focusAccountButton;

    /// <summary>
    /// Set while an ignore or unignore request and its reload run. It disables every Ignore and
    /// Unignore button, and makes SetIgnoredAsync drop a second click.
    /// </summary>
    private bool ignoreBusy;

    /// <summary>
    /// Source whose errors block shows ignoreMessage or ignoreError, so the feedback appears only
    /// beside the list the owner acted on.
    /// </summary>
    private long? ignoreSourceId;

    /// <summary>
    /// Success line for the last ignore action, shown in that source's polite live region.
    /// </summary>
    private string? ignoreMessage;

    /// <summary>
    /// Failure line for the last ignore action, shown as an alert in that source's errors card.
    /// </summary>
    private string? ignoreError;

    /// <summary>
    /// Captured only from the errors heading of the source named by errorsFocusId.
    /// </summary>
    private ElementReference errorsHeading;

    /// <summary>
    /// Source whose errors heading gets tabindex -1 and binds errorsHeading. It keeps that role
    /// until a later ignore action names another source.
    /// </summary>
    private long? errorsFocusId;

    /// <summary>
    /// The lowest-priority focus request in OnAfterRenderAsync.
    /// </summary>
    private bool focusErrors;

    /// <summary>
    /// Only caches the token. The timer and the first reads start in OnInitializedAsync.
    /// </summary>
    public CollectionStatus()
    {
        token = cts.Token;
    }

    /// <summary>
    /// Starts the background poll and the three first reads. The timer callback runs on a
    /// thread-pool thread, so it passes PollAsync to InvokeAsync to run on the component's
    /// dispatcher. The returned task is discarded, so the timer thread never waits for a poll.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The owner sees the import advance without pressing anything. A busy probe keeps the last
        // snapshot on screen rather than clearing it between polls.
        timer = new System.Threading.Timer(
            _ => _ = InvokeAsync(PollAsync),
            state: null,
            dueTime: PollInterval,
            period: PollInterval);

        // The status, source and account reads run concurrently. Only the status read is
        // non-silent, so it blanks result and shows the loading state. The two list fields start
        // as null and render their own loading lines until their reloads land.
        await Task.WhenAll(
            LoadAsync(silent: false),
            ReloadSourcesAsync(),
            ReloadAccountsAsync());
    }

    /// <summary>
    /// Serves at most one focus request per render, in a fixed priority: account rename input,
    /// account Rename button, reset day select, account Reset button, source rename input, removal
    /// confirm button, source Rename button, Detect button, then the errors heading. The handler
    /// that changed the markup raised the flag, so the target has been rendered and its reference
    /// captured by the time this runs. A flag passed over because an earlier one was set stays
    /// raised until a later render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusAccountRename)
        {
            // Cleared before awaiting, so a render that completes during FocusAsync cannot focus
            // the same element a second time. The other flags follow the same pattern.
            focusAccountRename = false;
            await accountRenameInput.FocusAsync();
            return;
        }
        if (focusAccountButton)
        {
            focusAccountButton = false;
            await accountRenameButton.FocusAsync();
            return;
        }
        if (focusAccountReset)
        {
            focusAccountReset = false;
            await accountResetDaySelect.FocusAsync();
            return;
        }
        if (focusAccountResetButton)
        {
            focusAccountResetButton = false;
            await accountResetButton.FocusAsync();
            return;
        }
        if (focusRename)
        {
            focusRename = false;
            await renameInput.FocusAsync();
            return;
        }
        if (focusConfirm)
        {
            focusConfirm = false;
            await confirmButton.FocusAsync();
            return;
        }
        if (focusRenameButton)
        {
            focusRenameButton = false;
            await renameButton.FocusAsync();
            return;
        }
        if (focusDetect)
        {
            focusDetect = false;
            await detectButton.FocusAsync();
            return;
        }
        // Reached only when no other flag was set. SetIgnoredAsync raises it after its reload, so
        // the heading rendered with tabindex -1 already exists.
        if (focusErrors)
        {
            focusErrors = false;
            await errorsHeading.FocusAsync();
        }
    }

    /// <summary>
    /// States in which the collector is still working. ShowNoUsageRecognized waits until none of
    /// them applies before it judges a source.
    /// </summary>
    private static bool IsActive(CollectionState state)
        => state is CollectionState.Starting or CollectionState.Importing or CollectionState.Scanning;

    /// <summary>
    /// Reads the collection status. silent: false is used by the first load and the retry path, and
    /// shows the loading view. silent: true is used by polls and by refreshes after a mutation, and
    /// keeps the current snapshot on screen.
    /// </summary>
    private async Task LoadAsync(bool silent)
    {
        // Claimed before the await. Example: the first read takes 1 and a refresh started
        // meanwhile takes 2. When read 1 lands late, 1 ≠ 2 and it is dropped, so the newer answer
        // stands.
        var mine = ++generation;
        if (!silent)
        {
            // Blank the unavailable state only while OUR first read is running, so a poke that
            // supersedes an unfinished one can never erase that read's failure into a loading view.
            result = null;
            // Forces the blank state to paint now, since the await below may take a while.
            StateHasChanged();
        }

        // Cancelled through token when the page is disposed.
        var response = await Api.GetCollectionStatusAsync(token);
        // A superseded read returns without touching result, whether it succeeded or failed.
        if (mine != generation)
        {
            return;
        }

        // A failed background refresh says nothing the owner can act on while they are reading, so
        // the last good snapshot stays; a failure with nothing good to show is an error state.
        if (!silent || response.Status == ApiStatus.Ok)
        {
            // Non-silent reads store failures too, so ApiStateView can show the error with its
            // retry. A silent failure leaves result as it was, including null.
            result = response;
        }
    }

    /// <summary>Whether a finished source read files and ignored lines, yet its configured source
    /// holds no recognized requests, so the owner gets a note next to the unchanged totals.</summary>
    private bool ShowNoUsageRecognized(SourceCollectionStatus s)
        => s.Tool is DataSourceTool.Codex
           && !IsActive(s.State)
           && s.FilesProcessed > 0
           && s.LinesIgnored > 0
           && sourcesResult?.Value?.Items.FirstOrDefault(i => i.Id == s.DataSourceId) is { Requests: 0 };

    /// <summary>Resolves the display name for an account by id against the last loaded account list,
    /// or null when the list is unavailable or the id is missing (which can happen if an account was
    /// removed while a source still points at it).</summary>
    private string? AccountLabel(long id)
        => accountsResult?.Value?.Items.FirstOrDefault(a => a.Id == id)?.Label;

    /// <summary>
    /// Orders source rows by linked account (original order within each), grouping same-account
    /// sources together at the place of the first of them so a shared account never interleaves
    /// with others. Unlinked rows keep their place, with one rendered row per source.
    /// </summary>
    private static IReadOnlyList<DataSourceItem> GroupByAccount(IReadOnlyList<DataSourceItem> items)
    {
        // With no linked rows, the input order already meets the grouping rule, so the same list
        // is returned.
        if (items.All(static i => i.AccountId is null))
        {
            return items;
        }
        // Example: A(account 1), B(none), C(account 2), D(account 1) becomes A, D, B, C. D is
        // pulled up behind A, B keeps its place, C starts its own group, and D is skipped when the
        // loop reaches it.
        var grouped = new List<DataSourceItem>(items.Count);
        // Accounts whose group has already been emitted. HashSet.Add returns false for them, so
        // each account's rows are added exactly once.
        var seenAccounts = new HashSet<long>();
        foreach (var item in items)
        {
            if (item.AccountId is not { } accountId)
            {
                grouped.Add(item);
                continue;
            }
            if (seenAccounts.Add(accountId))
            {
                // Rows of one account keep their relative input order. The whole list is scanned
                // again for each distinct account.
                grouped.AddRange(items.Where(i => i.AccountId == accountId));
            }
        }
        return grouped;
    }

    /// <summary>Resolves the display names for a dedicated account's current sources.</summary>
    private string SourceLabels(AccountItem account)
    {
        // Null when the source list never loaded or its last load failed. The cell then shows a
        // dash.
        var sources = sourcesResult?.Value?.Items;
        if (sources is null)
        {
            return "—";
        }

        // Labels follow the order of account.DataSourceIds. An id with no matching row in the
        // loaded list, such as a source removed since, is dropped.
        var labels = (from sourceId in account.DataSourceIds
                      select sources.FirstOrDefault(s => s.Id == sourceId) into source
                      where source is not null
                      select source.Label)
            .ToList();
        // Example: ids [4, 9] where only 4 is loaded, labelled Work, gives "Work". If no id
        // matches, the result is a dash.
        return labels.Count == 0 ? "—" : string.Join(", ", labels);
    }

    /// <summary>
    /// Three-way wording: true, false, or null when the limit is not known.
    /// </summary>
    private string LimitText(bool? hasFiveHourLimit)
        => L[hasFiveHourLimit switch
        {
            true => "AccountLimit_Yes",
            false => "AccountLimit_No",
            null => "AccountLimit_Unknown",
        }].Value;

    /// <summary>
    /// Called when an account action starts, so a message from an earlier action never stays beside
    /// a new one.
    /// </summary>
    private void ClearAccountFeedback()
    {
        accountMessage = null;
        accountError = null;
    }

    /// <summary>
    /// Opens the inline rename form with the current label filled in and asks OnAfterRenderAsync to
    /// focus its input.
    /// </summary>
    private void StartAccountRename(AccountItem account)
    {
        ClearAccountFeedback();
        accountRenamingId = account.Id;
        accountRenameText = account.Label;
        accountRenameError = null;
        focusAccountRename = true;
    }

    /// <summary>
    /// Before closing, points accountButtonRowId at this row. That row's Rename button then
    /// captures accountRenameButton and receives focus in place of the form.
    /// </summary>
    private void CancelAccountRename()
    {
        if (accountRenamingId is { } accountId)
        {
            accountButtonRowId = accountId;
            focusAccountButton = true;
        }
        accountRenamingId = null;
        accountRenameError = null;
    }

    /// <summary>
    /// Day numbers 0 to 6, which DayName casts to DayOfWeek.
    /// </summary>
    private static IEnumerable<int> WeekDays()
        => Enumerable.Range(0, 7);

    /// <summary>
    /// Day names follow the current culture, so the select and the saved-reset text are localized
    /// while the stored value stays a number.
    /// </summary>
    private static string DayName(int day)
        => CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)day);

    /// <summary>
    /// Converts minutes after midnight to HH:mm with invariant digits. Example: 545 gives 09:05,
    /// since 545 / 60 = 9 and 545 % 60 = 5. The same text fills the time input.
    /// </summary>
    private static string ResetTime(int minute)
        => FormattableString.Invariant($"{minute / 60:00}:{minute % 60:00}");

    /// <summary>
    /// A reset is shown only when both day and minute are present. If either is missing, the none
    /// wording is used.
    /// </summary>
    private string ResetText(AccountItem account)
        => account.WeeklyResetDay is { } day && account.WeeklyResetMinute is { } minute
            ? L["AccountResetValue", DayName(day), ResetTime(minute)].Value
            : L["AccountResetNone"].Value;

    /// <summary>
    /// Fills the form from the account, defaulting to day 0 and 00:00 when no reset is stored, and
    /// asks for focus on the day select.
    /// </summary>
    private void StartWeeklyReset(AccountItem account)
    {
        ClearAccountFeedback();
        accountResetEditingId = account.Id;
        accountResetDay = account.WeeklyResetDay ?? 0;
        accountResetTime = ResetTime(account.WeeklyResetMinute ?? 0);
        accountResetError = null;
        focusAccountReset = true;
    }

    /// <summary>
    /// Works like CancelAccountRename: the row's Reset button takes the focus the form held.
    /// </summary>
    private void CancelWeeklyReset()
    {
        if (accountResetEditingId is { } accountId)
        {
            accountResetButtonRowId = accountId;
            focusAccountResetButton = true;
        }
        accountResetEditingId = null;
        accountResetError = null;
    }

    /// <summary>
    /// Accepts HH:mm or HH:mm:ss in the invariant culture and returns minutes after midnight,
    /// dropping seconds. Example: 07:30:15 gives 450. Null, empty or any other shape returns false
    /// with minute 0.
    /// </summary>
    private static bool TryParseResetTime(string? text, out int minute)
    {
        minute = 0;
        if (!TimeOnly.TryParseExact(text, ["HH:mm", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            return false;
        }
        minute = (time.Hour * 60) + time.Minute;
        return true;
    }

    /// <summary>
    /// Checks the time locally and sends day and minute only if it parses. The success message
    /// names the account and the new day and time. A bad time sets the field error and sends
    /// nothing.
    /// </summary>
    private Task SaveWeeklyResetAsync(AccountItem account)
    {
        if (!TryParseResetTime(accountResetTime, out var minute))
        {
            accountResetError = L["AccountResetInvalid"];
            return Task.CompletedTask;
        }
        return SendWeeklyResetAsync(
            account,
            new AccountUpdateRequest(WeeklyResetDay: accountResetDay, WeeklyResetMinute: minute),
            L["AccountResetSaved", account.Label, L["AccountResetValue", DayName(accountResetDay), ResetTime(minute)].Value].Value);
    }

    /// <summary>
    /// Sends only ClearWeeklyReset. The Clear button that calls this is rendered only when the
    /// account has a stored reset day.
    /// </summary>
    private Task ClearWeeklyResetAsync(AccountItem account)
        => SendWeeklyResetAsync(
            account,
            new AccountUpdateRequest(ClearWeeklyReset: true),
            L["AccountResetCleared", account.Label].Value);

    /// <summary>
    /// Shared send path for saving and clearing a weekly reset. Ok closes the form, reloads
    /// accounts and returns focus to the row's Reset button. NotFound closes the form with the
    /// stale-account error and reloads. Any other status keeps the form open with a field error
    /// from RefusalText.
    /// </summary>
    private async Task SendWeeklyResetAsync(AccountItem account, AccountUpdateRequest request, string successMessage)
    {
        // Dropped, not queued, while another account mutation or refetch holds accountBusy.
        if (accountBusy)
        {
            return;
        }

        // Held across the reload as well, so the account controls stay disabled until the
        // refreshed list arrives.
        accountBusy = true;
        accountResetError = null;
        try
        {
            var response = await Api.UpdateAccountAsync(account.Id, request, token);
            if (response.Status == ApiStatus.Ok)
            {
                accountResetEditingId = null;
                accountMessage = successMessage;
                await ReloadAccountsAsync();
                // Set after the reload, so the button that captures accountResetButton belongs to
                // the freshly rendered row.
                accountResetButtonRowId = account.Id;
                focusAccountResetButton = true;
                return;
            }
            if (response.Status == ApiStatus.NotFound)
            {
                accountResetEditingId = null;
                accountError = L["AccountStale"];
                await ReloadAccountsAsync();
                return;
            }
            accountResetError = RefusalText(response, "AccountUpdateFailed");
        }
        finally
        {
            // Every exit passes here. Busy is released first, then any busy notice raised
            // meanwhile is dropped, and any plan change ignored meanwhile is repainted.
            accountBusy = false;
            ClearPlanBusyNotice();
            await ResyncIgnoredPlanChangeAsync();
        }
    }

    /// <summary>
    /// Uses the same busy guard and outcome handling as SendWeeklyResetAsync. The label is checked
    /// before accountBusy is taken, so an invalid label shows its error without a request.
    /// </summary>
    private async Task RenameAccountAsync(AccountItem account)
    {
        if (accountBusy)
        {
            return;
        }

        var label = accountRenameText.Trim();
        // Length after trimming: two spaces give 0 and are refused, 41 characters are refused, and
        // 1 to 40 pass.
        if (label.Length is < 1 or > MaxLabelLength)
        {
            accountRenameError = L["SourceLabelInvalid", MaxLabelLength];
            return;
        }

        accountBusy = true;
        accountRenameError = null;
        try
        {
            var response = await Api.UpdateAccountAsync(account.Id, new AccountUpdateRequest(Label: label), token);
            if (response.Status == ApiStatus.Ok)
            {
                accountRenamingId = null;
                accountMessage = L["AccountRenamed", label];
                // Accounts and sources reload concurrently. Focus is requested only after both
                // finish, so it lands on the button in the new rows.
                await Task.WhenAll(ReloadAccountsAsync(), ReloadSourcesAsync());
                accountButtonRowId = account.Id;
                focusAccountButton = true;
                return;
            }
            if (response.Status == ApiStatus.NotFound)
            {
                accountRenamingId = null;
                accountError = L["AccountStale"];
                await ReloadAccountsAsync();
                return;
            }
            accountRenameError = RefusalText(response, "AccountUpdateFailed");
        }
        finally
        {
            accountBusy = false;
            ClearPlanBusyNotice();
            await ResyncIgnoredPlanChangeAsync();
        }
    }

    /// <summary>Drops the busy-ignore notice once the blocking mutation releases accountBusy, so a
    /// plan select can never stay red over a change the server accepted -- while leaving any other
    /// account error in place.</summary>
    private void ClearPlanBusyNotice()
    {
        // Compares against the current localized text of the busy notice, so the error is cleared
        // only while it still shows that notice. Any error written since stays.
        if (planBusyNotice && accountError == L["AccountPlanBusy"].Value)
        {
            accountError = null;
        }
        planBusyNotice = false;
    }

    /// <summary>
    /// What a plan select must show right now: nothing, for the one blank paint forced after a
    /// busy-ignore, or the value the pending change set -- kept across the 5-second polls so an
    /// ordinary owner selection is never restored to the pre-save plan.
    /// </summary>
    private string PlanShown(AccountItem account)
        => planBlank ? string.Empty : planShownId == account.Id && planShown is not null ? planShown : account.Plan.ToString();

    /// <summary>
    /// Repaints the select of a change ignored while an account mutation was in progress, once the
    /// blocking operation releases the client. No account reload is issued.
    /// </summary>
    private async Task ResyncIgnoredPlanChangeAsync()
    {
        // Does nothing unless a plan change was ignored during the mutation that just finished.
        if (!planIgnored)
        {
            return;
        }

        // The native select has already moved to the owner's ignored value and holds its DOM
        // selection independently of Blazor's uncontrolled `value` assertion. Paint one blank
        // value for the patch that replaces it, so the next render asserts the view model's plan
        // again.
        planIgnored = false;
        planBlank = true;
        StateHasChanged();
        // Gives the renderer a turn to paint the blank value queued by StateHasChanged before the
        // flag drops. The render that follows the event handler then restores PlanShown's real
        // value.
        await Task.Yield();
        planBlank = false;
    }

    /// <summary>
    /// Handles a plan select change and never runs alongside another account mutation. While busy,
    /// the change is refused and left for ResyncIgnoredPlanChangeAsync to undo on screen. Otherwise
    /// the value is parsed, shown at once through planShown, and sent, and the account list is
    /// reloaded whatever the server answered.
    /// </summary>
    private async Task ChangePlanAsync(AccountItem account, ChangeEventArgs e)
    {
        if (accountBusy)
        {
            // Another weekly-reset save or a concurrent account refetch owns the client state;
            // starting a second mutation would leave the displayed plan and the client snapshot out
            // of step. The DOM select has already moved to the newly selected value, so a pending
            // resync repaints it the moment the blocking operation releases.
            planIgnored = true;
            accountError = L["AccountPlanBusy"];
            planBusyNotice = true;
            return;
        }

        // Taken before any await, so a change arriving during this one reaches the busy branch.
        accountBusy = true;
        planIgnored = false;
        ClearAccountFeedback();
        try
        {
            // Enum.TryParse also accepts numeric text, so "7" would parse to an undefined plan.
            // IsDefined rejects that case, along with a null or unknown name.
            if (!Enum.TryParse<AccountPlan>(e.Value?.ToString(), out var plan) || !Enum.IsDefined(plan))
            {
                accountError = L["AccountUpdateFailed"];
                // An invalid value is treated like an ignored change, so the finally block
                // repaints the select to the reloaded plan.
                planIgnored = true;
                await ReloadAccountsAsync();
                return;
            }
            // Only after the guard, so a busy-ignore or an invalid value keeps the displayed select
            // where the view model left it.
            planShownId = account.Id;
            planShown = plan.ToString();
            var response = await Api.UpdateAccountAsync(account.Id, new AccountUpdateRequest(Plan: plan), token);
            if (response.Status == ApiStatus.Ok)
            {
                // The plan's display name uses the same "AccountPlan_" key family as the select's
                // options.
                accountMessage = L["AccountPlanSaved", account.Label, L["AccountPlan_" + plan].Value];
            }
            else
            {
                accountError = response.Status == ApiStatus.NotFound
                    ? L["AccountStale"]
                    : RefusalText(response, "AccountUpdateFailed");
            }

            // Reloaded on success and on failure alike, so the select falls back to the server's
            // stored plan once planShown is cleared.
            await ReloadAccountsAsync();
        }
        finally
        {
            // Cleared before busy is released, so any later render reads the plan from the account
            // list again.
            planShown = null;
            accountBusy = false;
            ClearPlanBusyNotice();
            await ResyncIgnoredPlanChangeAsync();
        }
    }

    /// <summary>
    /// Requests a collection scan. The toolbar passes nulls for a full scan, and a Rescan button
    /// passes one error's path and its source id. On Ok the status and source list are refreshed;
    /// any other status only sets the failure message.
    /// </summary>
    private async Task ScanAsync(string? path, long? dataSourceId)
    {
        if (scanning)
        {
            return;
        }

        scanning = true;
        // Reset before the send, so the feedback line never shows the previous scan's outcome
        // while a new request is pending.
        scanMessage = ScanMessage.None;
        try
        {
            var response = await Api.RequestCollectionScanAsync(path, dataSourceId, token);
            if (response.Status == ApiStatus.Ok)
            {
                scanMessage = ScanMessage.Requested;
                // Silent, so the snapshot on screen stays until the new one arrives, and both
                // reloads run concurrently.
                await Task.WhenAll(LoadAsync(silent: true), ReloadSourcesAsync());
            }
            else
            {
                scanMessage = ScanMessage.Failed;
            }
        }
        finally
        {
            scanning = false;
        }
    }

    /// <summary>
    /// Applies or clears a reviewed error's ignored status, then reloads the status snapshot so
    /// every source row and its per-source error list reflect the server's newly stored state
    /// together. Focus moves to the Errors heading afterwards, because the action button the owner
    /// just pressed is replaced once the reload swaps its label.
    /// </summary>
    private async Task SetIgnoredAsync(long sourceId, FileError error, bool ignore)
    {
        if (ignoreBusy)
        {
            return;
        }

        ignoreBusy = true;
        // Recorded before the call, so the outcome and the focus target both belong to the source
        // whose button was pressed.
        ignoreSourceId = sourceId;
        ignoreMessage = null;
        ignoreError = null;
        try
        {
            var response = ignore
                ? await Api.IgnoreCollectionErrorAsync(sourceId, error, token)
                : await Api.UnignoreCollectionErrorAsync(sourceId, error, token);
            // Ok reports the action taken with the file path inserted. NotFound gets the stale
            // wording, and any other status gets RefusalText with the ignore-failed fallback.
            switch (response.Status)
            {
                case ApiStatus.Ok:
                    ignoreMessage = L[ignore ? "CollectionIgnoreDone" : "CollectionUnignoreDone", error.Path];
                    break;
                case ApiStatus.NotFound:
                    ignoreError = L["CollectionIgnoreStale"];
                    break;
                default:
                    ignoreError = RefusalText(response, "CollectionIgnoreFailed");
                    break;
            }

            // Reload reads the server's now-updated state (Ok/NotFound), or leaves the last good
            // snapshot in place when the request itself was refused.
            if (response.Status is ApiStatus.Ok or ApiStatus.NotFound)
            {
                await LoadAsync(silent: true);
            }

            // Requested on every answered outcome. The target is this source's errors heading,
            // which the render makes focusable through errorsFocusId.
            errorsFocusId = sourceId;
            focusErrors = true;
        }
        finally
        {
            ignoreBusy = false;
        }
    }

    /// <summary>All source forms share one feedback pair, so a message never survives a new
    /// intent.</summary>
    private void ClearFeedback()
    {
        sourceMessage = null;
        sourceError = null;
    }

    /// <summary>
    /// Opens the rename form for one row. It closes any removal confirmation, clears the shared
    /// feedback and moves focus into the new input.
    /// </summary>
    private void StartRename(DataSourceItem item)
    {
        ClearFeedback();
        confirmingId = null;
        renamingId = item.Id;
        renameText = item.Label;
        renameError = null;
        focusRename = true;
    }

    /// <summary>
    /// Only one renameButton reference exists, so renameButtonRowId decides which row's Rename
    /// button captures it. A null id leaves focus alone.
    /// </summary>
    private void RequestRenameButtonFocus(long? sourceId)
    {
        if (sourceId is { } id)
        {
            renameButtonRowId = id;
            focusRenameButton = true;
        }
    }

    /// <summary>
    /// Called while the id is still set, so focus goes back to the button of the row whose form is
    /// closing.
    /// </summary>
    private void CancelRename()
    {
        RequestRenameButtonFocus(renamingId);
        renamingId = null;
        renameError = null;
    }

    /// <summary>
    /// Renames one source. The busy check comes first, then the local label check, then the update.
    /// On Ok the form closes, everything is refreshed and focus returns to the row's Rename button;
    /// a refusal keeps the form open with its error.
    /// </summary>
    private async Task RenameAsync(DataSourceItem item)
    {
        if (busy)
        {
            return;
        }

        // Checked before anything goes out, so one mistake costs neither a round trip nor the
        // focus already sitting in the field.
        var label = renameText.Trim();
        // Checked on the trimmed text, so a label of spaces only is refused the same way as an
        // empty one.
        if (label.Length is < 1 or > MaxLabelLength)
        {
            renameError = L["SourceLabelInvalid", MaxLabelLength];
            return;
        }

        busy = true;
        renameError = null;
        try
        {
            var response = await Api.UpdateSourceAsync(item.Id, new DataSourceUpdateRequest(Label: label), token);
            if (response.Status == ApiStatus.Ok)
            {
                renamingId = null;
                sourceMessage = L["SourceRenamed", label];
                // A full refresh, not a source-only reload, because the per-source status blocks
                // and the accounts table also show source labels.
                await RefreshAllAsync();
                // Requested after the refresh, so the button that captures renameButton is the one
                // in the new list.
                RequestRenameButtonFocus(item.Id);
            }
            else
            {
                // RefusalText uses the server's detail for a BadRequest or Conflict that has one,
                // the probe-down line for Unavailable, and SourceUpdateFailed otherwise.
                renameError = RefusalText(response, "SourceUpdateFailed");
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Sends the opposite of the enabled state as rendered in the row. The message key comes from
    /// that same old state, so disabling an enabled source reports SourceDisabled.
    /// </summary>
    private async Task ToggleAsync(DataSourceItem item)
    {
        if (busy)
        {
            return;
        }

        busy = true;
        ClearFeedback();
        try
        {
            var response = await Api.UpdateSourceAsync(item.Id, new DataSourceUpdateRequest(Enabled: !item.Enabled), token);
            if (response.Status == ApiStatus.Ok)
            {
                sourceMessage = L[item.Enabled ? "SourceDisabled" : "SourceEnabled", item.Label];
                await RefreshAllAsync();
            }
            else
            {
                sourceError = RefusalText(response, "SourceUpdateFailed");
            }
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Opens the confirmation under a row and closes any rename form, so the two inline forms never
    /// appear together.
    /// </summary>
    private void AskRemove(long id)
    {
        ClearFeedback();
        renamingId = null;
        confirmingId = id;
        focusConfirm = true;
    }

    /// <summary>
    /// Only closes the confirmation; no focus request is raised.
    /// </summary>
    private void CancelRemove()
    {
        confirmingId = null;
    }

    /// <summary>
    /// Removes a source after confirmation. Ok and NotFound both report the removal and refresh;
    /// other statuses report the refusal. The confirmation closes and the Detect button receives
    /// focus whatever the server answered.
    /// </summary>
    private async Task RemoveAsync(DataSourceItem item)
    {
        if (busy)
        {
            return;
        }

        busy = true;
        ClearFeedback();
        try
        {
            var response = await Api.DeleteSourceAsync(item.Id, token);
            // Closed whatever the answer, since the confirm button has no use once the request has
            // been answered.
            confirmingId = null;

            // Both outcomes leave the row gone, which is what the owner asked for: an Ok is this
            // request removing it, a NotFound is somebody else having removed it a moment earlier.
            if (response.Status is ApiStatus.Ok or ApiStatus.NotFound)
            {
                sourceMessage = L["SourceRemoved", item.Label];
                await RefreshAllAsync();
            }
            else
            {
                sourceError = RefusalText(response, "SourceRemoveFailed");
            }

            // After the reload, so focus lands on the control of a list that now exists: the
            // confirm button that was focused a moment ago is gone with the confirmation.
            focusDetect = true;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Runs server-side detection and reports how many sources it added. The count is judged by
    /// comparing list sizes before the request and after a full refresh.
    /// </summary>
    private async Task DetectAsync()
    {
        if (busy)
        {
            return;
        }

        busy = true;
        detecting = true;
        ClearFeedback();
        try
        {
            // Taken before the request. If the list was never loaded, this is 0 and every source
            // in the new list counts as found.
            var before = sourcesResult?.Value?.Items.Count ?? 0;
            var response = await Api.DetectSourcesAsync(token);
            if (response.Status != ApiStatus.Ok)
            {
                sourceError = RefusalText(response, "SourceDetectFailed");
                return;
            }

            // A failed refresh leaves sourcesResult out of date, so no count is derived from it.
            if (!await RefreshAllAsync())
            {
                // The count is committed server-side either way; only reporting it would lie.
                sourceError = L["SourcesLoadFailed"];
                return;
            }

            // Example: 3 sources before and 5 after gives 2. Math.Max stops a list that shrank in
            // the meantime from yielding a negative count.
            var found = Math.Max(0, (sourcesResult?.Value?.Items.Count ?? 0) - before);
            // Zero has its own wording; any other count goes through Format.Plural.
            sourceMessage = found == 0
                ? L["SourceDetectNone"].Value
                : Format.Plural("SourceDetectFound", found);
        }
        finally
        {
            detecting = false;
            busy = false;
        }
    }

    /// <summary>
    /// Adds a source at an exact folder. Feedback is cleared and the inputs checked before busy is
    /// taken. On success, path and label are emptied, the added label is reported and everything is
    /// refreshed; a refusal puts RefusalText into addError.
    /// </summary>
    private async Task AddAsync()
    {
        if (busy)
        {
            return;
        }

        // Trimmed before checking, so a path of spaces counts as empty.
        var path = addPath.Trim();
        ClearFeedback();
        if (path.Length == 0)
        {
            addError = L["SourcePathRequired"];
            return;
        }

        var label = addLabel.Trim();
        // Only the upper bound applies; an empty label is allowed here.
        if (label.Length > MaxLabelLength)
        {
            addError = L["SourceLabelInvalid", MaxLabelLength];
            return;
        }

        busy = true;
        adding = true;
        addError = null;
        try
        {
            // An empty label goes out as null.
            var response = await Api.CreateSourceAsync(
                new DataSourceCreateRequest(addTool, path, label.Length == 0 ? null : label),
                token);
            if (response.Status == ApiStatus.Ok)
            {
                addPath = "";
                addLabel = "";
                // Uses the label from the response. If the response has none, it falls back to the
                // typed label, or to the path when no label was typed.
                sourceMessage = L["SourceAdded", response.Value?.Label ?? (label.Length == 0 ? path : label)];
                await RefreshAllAsync();
            }
            else
            {
                addError = RefusalText(response, "SourceAddFailed");
            }
        }
        finally
        {
            adding = false;
            busy = false;
        }
    }

    /// <summary>
    /// Reloads everything a mutation or a detection run can change, so the status list, the
    /// accounts list and the configured-sources list never show a pre- and post-mutation snapshot
    /// side by side. Returns whether THIS page's source list actually arrived (a success notice
    /// would be a lie when it did not).
    /// </summary>
    private async Task<bool> RefreshAllAsync()
    {
        // Started first and kept in a variable, so its result can be read after all three reloads
        // finish.
        var sourcesLoaded = ReloadSourcesAsync();
        // The three reloads run concurrently, and this waits for all of them before any caller
        // reports success or moves focus.
        await Task.WhenAll(sourcesLoaded, ReloadAccountsAsync(), LoadAsync(silent: true));
        // Awaiting the already finished task just yields its boolean, which is true when the
        // source list arrived.
        return await sourcesLoaded;
    }

    /// <summary>How a refused mutation is explained: the server's own wording where it has one, the
    /// generic line otherwise.</summary>
    private string RefusalText<T>(ApiResult<T> failed, string fallbackKey) where T : class
        => failed.Status is ApiStatus.BadRequest or ApiStatus.Conflict &&
           !string.IsNullOrWhiteSpace(failed.ProblemDetail)
            ? failed.ProblemDetail!
            : L[failed.Status == ApiStatus.Unavailable ? "SourceProbeDown" : fallbackKey].Value;

    /// <summary>
    /// A stored error code takes precedence over a backup time, and no backup at all gives the none
    /// wording.
    /// </summary>
    private string BackupText(BackupStatus backup)
    {
        if (backup.LastErrorCode is { } code)
        {
            // Known codes have their own resource. An unknown code falls back to a generic line
            // that quotes the code.
            var mapped = L["BackupError_" + code];
            return mapped.ResourceNotFound ? L["BackupFailed", code].Value : mapped.Value;
        }

        if (backup.LastBackupAt is not { } at)
        {
            return L["BackupNone"].Value;
        }

        return L["BackupLast", Format.DateTime(at)].Value;
    }

    /// <summary>
    /// Picks the note under each source's read card. Any origin other than Environment or Manual
    /// gets the default wording.
    /// </summary>
    private static string RootNoteKey(DataSourceOrigin origin) => origin switch
    {
        DataSourceOrigin.Environment => "CollectionRootEnv",
        DataSourceOrigin.Manual => "CollectionRootManual",
        _ => "CollectionRootDefault",
    };

    /// <summary>
    /// Non-error states use "CollectionStateText_" plus the state name. The error state embeds
    /// ErrorText of the source's last error code.
    /// </summary>
    private string StateText(SourceCollectionStatus s)
        => s.State != CollectionState.Error
            ? L["CollectionStateText_" + s.State].Value
            : L["CollectionStateText_Error", ErrorText(s.LastErrorCode ?? "")].Value;

    /// <summary>Maps a collector error code to its owner wording -- the code itself is English-
    /// only, so it passes through as is when a wording is missing.</summary>
    private string ErrorText(string code)
    {
        // A missing wording falls back to the raw code instead of a resource-not-found marker.
        var localized = L["CollectionError_" + code];
        return localized.ResourceNotFound ? code : localized.Value;
    }

    /// <summary>
    /// Hand-written render tree: every element, attribute and text frame carries a literal sequence
    /// number that rises in code order. Blazor's diff matches frames by these numbers, so they must
    /// stay literals and a new element needs numbers of its own. Loops reuse the same numbers on
    /// each pass, which is how repeated rows are meant to be built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title to the page title followed by the app name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["CollectionTitle"]);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["CollectionTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "muted");
        builder.AddContent(11, L["CollectionIntro"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n");

        // Toolbar scan button with the fixed id scan-now. It is disabled and relabelled while
        // scanning.
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "toolbar");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn");
        builder.AddAttribute(18, "id", "scan-now");
        builder.AddAttribute(19, "disabled", scanning);
        // Passing null for both arguments asks ScanAsync for a full scan instead of a single file.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanAsync(null, null)));
        builder.AddContent(21, L[scanning ? "CollectionScanSending" : "CollectionScanNow"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n");

        // The container is rendered even when empty, and only its paragraph changes. A
        // confirmation carries role status and a failure carries role alert.
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "collection-feedback");
        if (scanMessage == ScanMessage.Requested)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "note is-success");
            builder.AddAttribute(27, "role", "status");
            builder.AddContent(28, L["CollectionScanRequested"]);
            builder.CloseElement();
        }
        else if (scanMessage == ScanMessage.Failed)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "note is-error");
            builder.AddAttribute(31, "role", "alert");
            builder.AddContent(32, L["CollectionScanFailed"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n\n");

        // ApiStateView receives the status result and a retry callback. The ChildContent fragment
        // below gets the CollectionStatusResponse as status and builds the rest of the page from
        // it, including the sources and accounts sections.
        builder.OpenComponent<ApiStateView<CollectionStatusResponse>>(34);
        builder.AddComponentParameter(35, "Result", result);
        // Retry is a non-silent load, so it shows the loading state before the new read.
        builder.AddComponentParameter(36, "OnRetry", EventCallback.Factory.Create(this, () => LoadAsync(false)));
        builder.AddAttribute(37, "ChildContent", (RenderFragment<CollectionStatusResponse>)(status => card =>
        {
            // Protection: backups and downtime.
            card.OpenElement(38, "section");
            // Protection card: backup state, last backup file and the last downtime.
            card.AddAttribute(39, "class", "card collection-protection");
            card.AddAttribute(40, "aria-labelledby", "h-protection");
            card.OpenElement(41, "h2");
            card.AddAttribute(42, "id", "h-protection");
            card.AddContent(43, L["ProtectionTitle"]);
            card.CloseElement();
            // Both branches use the id backup-status. Only a backup error adds error styling and
            // an alert role.
            if (status.Backup.LastErrorCode is null)
            {
                card.OpenElement(44, "p");
                card.AddAttribute(45, "id", "backup-status");
                card.AddContent(46, BackupText(status.Backup));
                card.CloseElement();
            }
            else
            {
                card.OpenElement(47, "p");
                card.AddAttribute(48, "id", "backup-status");
                card.AddAttribute(49, "class", "field-error");
                card.AddAttribute(50, "role", "alert");
                card.AddContent(51, BackupText(status.Backup));
                card.CloseElement();
            }
            // The file line appears only when both a backup time and its file are known.
            if (status.Backup.LastBackupAt is not null && status.Backup.LastBackupFile is not null)
            {
                card.OpenElement(52, "p");
                card.AddAttribute(53, "class", "muted");
                card.AddContent(54, L["BackupFile"]);
                card.AddContent(55, " ");
                card.OpenElement(56, "code");
                card.AddAttribute(57, "class", "path");
                card.AddContent(58, status.Backup.LastBackupFile);
                card.CloseElement();
                card.AddMarkupContent(59, " · ");
                card.AddContent(60, Format.Plural("BackupKept", status.Backup.Kept));
                card.CloseElement();
            }
            // If history may have been lost, the downtime notice is an error-styled alert with a
            // title. Otherwise it is a warning-styled status line. Both give the stop and resume
            // times.
            if (status.LastDowntime is { } downtime)
            {
                if (downtime.HistoryMayBeLost)
                {
                    card.OpenElement(61, "div");
                    card.AddAttribute(62, "id", "downtime-notice");
                    card.AddAttribute(63, "class", "note is-error downtime-lost");
                    card.AddAttribute(64, "role", "alert");
                    card.OpenElement(65, "p");
                    card.OpenElement(66, "strong");
                    card.AddContent(67, L["DowntimeLostTitle"]);
                    card.CloseElement();
                    card.CloseElement();
                    card.AddMarkupContent(68, "\n");
                    card.OpenElement(69, "p");
                    card.AddContent(70, L["DowntimeLostText", Format.DateTime(downtime.StoppedAt), Format.DateTime(downtime.ResumedAt)]);
                    card.CloseElement();
                    card.CloseElement();
                }
                else
                {
                    card.OpenElement(71, "div");
                    card.AddAttribute(72, "id", "downtime-notice");
                    card.AddAttribute(73, "class", "note is-warning");
                    card.AddAttribute(74, "role", "status");
                    card.OpenElement(75, "p");
                    card.AddContent(76, L["DowntimeText", Format.DateTime(downtime.StoppedAt), Format.DateTime(downtime.ResumedAt)]);
                    card.CloseElement();
                    card.CloseElement();
                }
            }
            card.CloseElement();
            card.AddMarkupContent(77, "\n\n");

            // Probe and OTLP cards.
            card.OpenElement(78, "div");
            // Two-card grid: probe details, then OTLP reception.
            card.AddAttribute(79, "class", "collection-grid");
            card.OpenElement(80, "section");
            card.AddAttribute(81, "class", "card");
            card.AddAttribute(82, "aria-labelledby", "h-probe");
            card.OpenElement(83, "h2");
            card.AddAttribute(84, "id", "h-probe");
            card.AddContent(85, L["CollectionProbeTitle"]);
            card.CloseElement();
            card.AddMarkupContent(86, "\n");
            card.OpenElement(87, "dl");
            card.AddAttribute(88, "class", "kv");
            card.OpenElement(89, "dt");
            card.AddContent(90, L["CollectionVersion"]);
            card.CloseElement();
            card.OpenElement(91, "dd");
            // The probe version goes through UsageFormat.ShortVersion before display.
            card.AddContent(92, UsageFormat.ShortVersion(status.ProbeVersion));
            card.CloseElement();
            card.AddMarkupContent(93, "\n");
            card.OpenElement(94, "dt");
            card.AddContent(95, L["CollectionDevice"]);
            card.CloseElement();
            card.OpenElement(96, "dd");
            card.AddContent(97, status.DeviceName);
            card.CloseElement();
            card.AddMarkupContent(98, "\n");
            card.OpenElement(99, "dt");
            card.AddContent(100, L["CollectionAddress"]);
            card.CloseElement();
            card.OpenElement(101, "dd");
            card.AddContent(102, status.Address);
            card.CloseElement();
            card.AddMarkupContent(103, "\n");
            card.OpenElement(104, "dt");
            card.AddContent(105, L["CollectionStartedAt"]);
            card.CloseElement();
            card.OpenElement(106, "dd");
            card.AddContent(107, Format.DateTime(status.StartedAt));
            card.CloseElement();
            card.AddMarkupContent(108, "\n");
            card.OpenElement(109, "dt");
            card.AddContent(110, L["CollectionSessions"]);
            card.CloseElement();
            card.OpenElement(111, "dd");
            card.AddContent(112, Format.Int(status.Sessions));
            card.CloseElement();
            card.AddMarkupContent(113, "\n");
            card.OpenElement(114, "dt");
            card.AddContent(115, L["CollectionRequests"]);
            card.CloseElement();
            card.OpenElement(116, "dd");
            card.AddContent(117, Format.Int(status.Requests));
            card.CloseElement();
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(118, "\n\n");

            card.OpenElement(119, "section");
            card.AddAttribute(120, "class", "card");
            card.AddAttribute(121, "aria-labelledby", "h-otlp");
            card.OpenElement(122, "h2");
            card.AddAttribute(123, "id", "h-otlp");
            card.AddContent(124, L["CollectionOtlpTitle"]);
            card.CloseElement();
            // With OTLP off, only a note is shown. The endpoint, counts and both cost figures
            // appear only when it is on.
            if (!status.Otlp.Enabled)
            {
                card.OpenElement(125, "p");
                card.AddAttribute(126, "class", "muted");
                card.AddContent(127, L["CollectionOtlpOff"]);
                card.CloseElement();
            }
            else
            {
                card.OpenElement(128, "dl");
                card.AddAttribute(129, "class", "kv");
                card.OpenElement(130, "dt");
                card.AddContent(131, L["CollectionOtlpEndpoint"]);
                card.CloseElement();
                card.OpenElement(132, "dd");
                card.AddContent(133, status.Otlp.Endpoint);
                card.CloseElement();
                card.AddMarkupContent(134, "\n");
                card.OpenElement(135, "dt");
                card.AddContent(136, L["CollectionOtlpLastReceived"]);
                card.CloseElement();
                card.OpenElement(137, "dd");
                // A missing last-received time reads as never.
                card.AddContent(138, status.Otlp.LastReceivedAt is { } received
                    ? Format.DateTime(received)
                    : L["CollectionNever"].Value);
                card.CloseElement();
                card.AddMarkupContent(139, "\n");
                card.OpenElement(140, "dt");
                card.AddContent(141, L["CollectionOtlpReceived"]);
                card.CloseElement();
                card.OpenElement(142, "dd");
                card.AddContent(143, Format.Int(status.Otlp.ReceivedRequests));
                card.CloseElement();
                card.AddMarkupContent(144, "\n");
                card.OpenElement(145, "dt");
                card.AddContent(146, L["CollectionOtlpMatched"]);
                card.CloseElement();
                card.OpenElement(147, "dd");
                card.AddContent(148, Format.Int(status.Otlp.MatchedRequests));
                card.CloseElement();
                card.AddMarkupContent(149, "\n");
                card.OpenElement(150, "dt");
                card.AddContent(151, L["CollectionOtlpOfficial"]);
                card.CloseElement();
                card.OpenElement(152, "dd");
                card.AddContent(153, Format.Usd(status.Otlp.OfficialCostUsd));
                card.CloseElement();
                card.AddMarkupContent(154, "\n");
                card.OpenElement(155, "dt");
                card.AddContent(156, L["CollectionOtlpCalculated"]);
                card.CloseElement();
                card.OpenElement(157, "dd");
                card.AddContent(158, Format.Usd(status.Otlp.CalculatedCostUsd));
                card.CloseElement();
                card.CloseElement();
            }
            card.CloseElement();
            card.CloseElement();

            // Statusline setup.
            if (status.Statusline is { } statusline)
            {
                // Statusline card, rendered only when the status includes statusline data.
                card.OpenElement(159, "section");
                card.AddAttribute(160, "class", "card collection-statusline");
                card.AddAttribute(161, "aria-labelledby", "h-statusline");
                // Value-less data- attributes here mark the card and its parts so selectors can
                // find them. They carry no state.
                card.AddAttribute(162, "data-statusline");
                card.OpenElement(163, "h2");
                card.AddAttribute(164, "id", "h-statusline");
                card.AddContent(165, L["StatuslineTitle"]);
                card.CloseElement();
                card.AddMarkupContent(166, "\n");
                card.OpenElement(167, "p");
                card.AddAttribute(168, "class", "muted");
                card.AddContent(169, L["StatuslineIntro"]);
                card.CloseElement();
                card.AddMarkupContent(170, "\n");
                card.OpenElement(171, "dl");
                card.AddAttribute(172, "class", "kv");
                card.OpenElement(173, "dt");
                card.AddContent(174, L["StatuslineState"]);
                card.CloseElement();
                card.AddMarkupContent(175, "\n");
                card.OpenElement(176, "dd");
                card.AddAttribute(177, "data-statusline-state");
                // Shows the last statusline contact, or the never wording.
                card.AddContent(178, statusline.LastReceivedAt is { } last
                    ? L["StatuslineLast", Format.DateTime(last)].Value
                    : L["StatuslineNever"].Value);
                card.CloseElement();
                card.AddMarkupContent(179, "\n");
                card.OpenElement(180, "dt");
                card.AddContent(181, L["StatuslineScript"]);
                card.CloseElement();
                card.AddMarkupContent(182, "\n");
                card.OpenElement(183, "dd");
                card.AddAttribute(184, "data-statusline-script");
                card.AddContent(185, L[statusline.ScriptInstalled ? "StatuslineScriptInstalled" : "StatuslineScriptMissing"]);
                card.CloseElement();
                card.CloseElement();
                // A missing script adds an alert with help text above the setup steps.
                if (!statusline.ScriptInstalled)
                {
                    card.OpenElement(186, "p");
                    card.AddAttribute(187, "class", "note is-error");
                    card.AddAttribute(188, "role", "alert");
                    card.AddAttribute(189, "data-statusline-missing");
                    card.AddContent(190, L["StatuslineMissingHelp"]);
                    card.CloseElement();
                }
                card.OpenElement(191, "h3");
                card.AddContent(192, L["StatuslineStepsTitle"]);
                card.CloseElement();
                card.AddMarkupContent(193, "\n");
                card.OpenElement(194, "ol");
                card.AddAttribute(195, "class", "statusline-steps");
                card.AddAttribute(196, "data-statusline-steps");
                card.OpenElement(197, "li");
                card.AddContent(198, L["StatuslineStep1"]);
                card.CloseElement();
                card.AddMarkupContent(199, "\n");
                card.OpenElement(200, "li");
                card.AddContent(201, L["StatuslineStep2"]);
                card.AddMarkupContent(202, "\n");
                card.OpenElement(203, "pre");
                card.AddAttribute(204, "class", "statusline-snippet");
                // tabindex 0 puts the snippet block in the tab order, so keyboard users can reach
                // and scroll it.
                card.AddAttribute(205, "tabindex", "0");
                card.OpenElement(206, "code");
                card.AddAttribute(207, "data-statusline-snippet");
                card.AddContent(208, Snippet(statusline.Command));
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(209, "\n");
                card.OpenElement(210, "div");
                card.AddAttribute(211, "class", "statusline-copy");
                card.OpenElement(212, "button");
                card.AddAttribute(213, "type", "button");
                card.AddAttribute(214, "class", "btn");
                card.AddAttribute(215, "data-statusline-copy");
                // Passes the raw command; CopySnippetAsync rebuilds the same escaped snippet shown
                // above.
                card.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopySnippetAsync(statusline.Command)));
                card.AddContent(217, L["StatuslineCopy"]);
                card.CloseElement();
                card.AddMarkupContent(218, "\n");
                // A polite live region that is always present, so a change to copyMessage is
                // announced.
                card.OpenElement(219, "span");
                card.AddAttribute(220, "class", "muted");
                card.AddAttribute(221, "role", "status");
                card.AddAttribute(222, "aria-live", "polite");
                card.AddAttribute(223, "data-statusline-copy-status");
                card.AddContent(224, copyMessage);
                card.CloseElement();
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(225, "\n");
                card.OpenElement(226, "li");
                // Step 3 names the settings file path reported by the status.
                card.AddContent(227, L["StatuslineStep3", statusline.ConfigPath]);
                card.CloseElement();
                card.AddMarkupContent(228, "\n");
                card.OpenElement(229, "li");
                card.AddContent(230, L["StatuslineStep4"]);
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(231, "\n");
                card.OpenElement(232, "p");
                card.AddAttribute(233, "class", "muted");
                card.AddContent(234, L["StatuslineNote"]);
                card.CloseElement();
                card.CloseElement();
            }

            // Configured sources.
            card.OpenElement(235, "section");
            // Configured-sources card: the folders the collector reads, their row actions,
            // detection and the exact-folder form.
            card.AddAttribute(236, "class", "card collection-sources");
            card.AddAttribute(237, "aria-labelledby", "h-sources");
            card.OpenElement(238, "h2");
            card.AddAttribute(239, "id", "h-sources");
            card.AddContent(240, L["SourcesTitle"]);
            card.CloseElement();
            card.AddMarkupContent(241, "\n");
            card.OpenElement(242, "p");
            card.AddAttribute(243, "class", "muted");
            card.AddContent(244, L["SourcesIntro"]);
            card.CloseElement();
            // The list has three states: null while loading, a non-Ok result with a retry, or the
            // loaded items.
            if (sourcesResult is null)
            {
                card.OpenElement(245, "p");
                card.AddAttribute(246, "class", "muted");
                card.AddAttribute(247, "role", "status");
                card.AddContent(248, L["Loading"]);
                card.CloseElement();
            }
            else if (!sourcesResult.IsOk)
            {
                card.OpenElement(249, "p");
                card.AddAttribute(250, "class", "note is-error");
                card.AddAttribute(251, "role", "alert");
                card.AddContent(252, L["SourcesLoadFailed"]);
                card.CloseElement();
                card.AddMarkupContent(253, "\n");
                card.OpenElement(254, "button");
                card.AddAttribute(255, "type", "button");
                card.AddAttribute(256, "class", "btn");
                // Retry reloads only the source list; its boolean result is not used.
                card.AddAttribute(257, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReloadSourcesAsync()));
                card.AddContent(258, L["TryAgain"]);
                card.CloseElement();
            }
            else
            {
                var items = sourcesResult.Value!.Items;
                // An empty list shows a note and no table.
                if (items.Count == 0)
                {
                    card.OpenElement(259, "p");
                    card.AddAttribute(260, "class", "muted");
                    card.AddContent(261, L["SourceNone"]);
                    card.CloseElement();
                }
                else
                {
                    // The table sits inside a ScrollRegion labelled with the section title.
                    card.OpenComponent<ScrollRegion>(262);
                    card.AddComponentParameter(263, "Label", L["SourcesTitle"].Value);
                    card.AddAttribute(264, "ChildContent", (RenderFragment)(table =>
                    {
                        table.OpenElement(265, "table");
                        table.AddAttribute(266, "class", "sources-table stack");
                        // Explicit ARIA roles on the table and its parts restate table semantics,
                        // which browsers can drop when CSS changes a table's display. Each cell
                        // also carries its column name in data-label.
                        table.AddAttribute(267, "role", "table");
                        table.OpenElement(268, "caption");
                        table.AddAttribute(269, "class", "sr-only");
                        table.AddContent(270, L["SourcesTitle"]);
                        table.CloseElement();
                        table.AddMarkupContent(271, "\n");
                        table.OpenElement(272, "thead");
                        table.AddAttribute(273, "role", "rowgroup");
                        table.OpenElement(274, "tr");
                        table.AddAttribute(275, "role", "row");
                        table.OpenElement(276, "th");
                        table.AddAttribute(277, "scope", "col");
                        table.AddAttribute(278, "role", "columnheader");
                        table.AddContent(279, L["SourceColumnLabel"]);
                        table.CloseElement();
                        table.AddMarkupContent(280, "\n");
                        table.OpenElement(281, "th");
                        table.AddAttribute(282, "scope", "col");
                        table.AddAttribute(283, "role", "columnheader");
                        table.AddContent(284, L["SourceColumnAccount"]);
                        table.CloseElement();
                        table.AddMarkupContent(285, "\n");
                        table.OpenElement(286, "th");
                        table.AddAttribute(287, "scope", "col");
                        table.AddAttribute(288, "role", "columnheader");
                        table.AddContent(289, L["SourceColumnTool"]);
                        table.CloseElement();
                        table.AddMarkupContent(290, "\n");
                        table.OpenElement(291, "th");
                        table.AddAttribute(292, "scope", "col");
                        table.AddAttribute(293, "role", "columnheader");
                        table.AddContent(294, L["SourceColumnFolder"]);
                        table.CloseElement();
                        table.AddMarkupContent(295, "\n");
                        table.OpenElement(296, "th");
                        table.AddAttribute(297, "scope", "col");
                        table.AddAttribute(298, "role", "columnheader");
                        table.AddContent(299, L["SourceColumnOrigin"]);
                        table.CloseElement();
                        table.AddMarkupContent(300, "\n");
                        table.OpenElement(301, "th");
                        table.AddAttribute(302, "scope", "col");
                        table.AddAttribute(303, "role", "columnheader");
                        table.AddContent(304, L["SourceColumnActive"]);
                        table.CloseElement();
                        table.AddMarkupContent(305, "\n");
                        table.OpenElement(306, "th");
                        table.AddAttribute(307, "scope", "col");
                        table.AddAttribute(308, "class", "num");
                        table.AddAttribute(309, "role", "columnheader");
                        table.AddContent(310, L["SourceColumnRequests"]);
                        table.CloseElement();
                        table.AddMarkupContent(311, "\n");
                        table.OpenElement(312, "th");
                        table.AddAttribute(313, "scope", "col");
                        table.AddAttribute(314, "role", "columnheader");
                        table.AddContent(315, L["SourceColumnLastEvent"]);
                        table.CloseElement();
                        table.AddMarkupContent(316, "\n");
                        table.OpenElement(317, "th");
                        table.AddAttribute(318, "scope", "col");
                        table.AddAttribute(319, "role", "columnheader");
                        table.AddContent(320, L["ExpensiveColumnAction"]);
                        table.CloseElement();
                        table.CloseElement();
                        table.CloseElement();
                        table.AddMarkupContent(321, "\n");
                        table.OpenElement(322, "tbody");
                        table.AddAttribute(323, "role", "rowgroup");
                        // Rows come out grouped by linked account through GroupByAccount, not in
                        // server order.
                        foreach (var item in GroupByAccount(items))
                        {
                            table.OpenElement(324, "tr");
                            table.AddAttribute(325, "role", "row");
                            table.AddAttribute(326, "data-source-id", item.Id);
                            // AccountId may be null, and Blazor then omits the attribute.
                            table.AddAttribute(327, "data-account-id", item.AccountId);
                            table.OpenElement(328, "th");
                            table.AddAttribute(329, "scope", "row");
                            table.AddAttribute(330, "role", "rowheader");
                            table.AddAttribute(331, "data-label", L["SourceColumnLabel"]);
                            // The label cell shows the rename form for the row being renamed, and
                            // the plain label for every other row.
                            if (renamingId == item.Id)
                            {
                                table.OpenElement(332, "form");
                                table.AddAttribute(333, "class", "source-rename");
                                table.AddAttribute(334, "novalidate");
                                table.AddAttribute(335, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => RenameAsync(item)));
                                // Submission is handled in C# and the browser's own submit is
                                // suppressed. novalidate leaves all checking to RenameAsync.
                                table.AddEventPreventDefaultAttribute(336, "onsubmit", true);
                                table.OpenElement(337, "label");
                                table.AddAttribute(338, "class", "sr-only");
                                table.AddAttribute(339, "for", "source-rename-" + item.Id);
                                table.AddContent(340, L["SourceRenameLabel", item.Label]);
                                table.CloseElement();
                                table.AddMarkupContent(341, "\n");
                                table.OpenElement(342, "input");
                                table.AddAttribute(343, "id", "source-rename-" + item.Id);
                                table.AddAttribute(344, "type", "text");
                                table.AddAttribute(345, "autocomplete", "off");
                                // Without an error these values are null, so Blazor leaves both
                                // attributes out.
                                table.AddAttribute(346, "aria-invalid", renameError is null ? null : "true");
                                table.AddAttribute(347, "aria-describedby", renameError is null ? null : "source-rename-error");
                                table.AddAttribute(348, "value", BindConverter.FormatValue(renameText));
                                // Binds on input, so renameText tracks every keystroke.
                                // SetUpdatesAttributeName marks value as updated by this handler,
                                // so the renderer keeps the browser's current text.
                                table.AddAttribute(349, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => renameText = value, renameText));
                                table.SetUpdatesAttributeName("value");
                                // Captures the input so OnAfterRenderAsync can focus it after
                                // StartRename.
                                table.AddElementReferenceCapture(350, reference => renameInput = reference);
                                table.CloseElement();
                                table.AddMarkupContent(351, "\n");
                                table.OpenElement(352, "button");
                                table.AddAttribute(353, "type", "submit");
                                table.AddAttribute(354, "class", "btn");
                                table.AddAttribute(355, "disabled", busy);
                                table.AddContent(356, L["SourceSave"]);
                                table.CloseElement();
                                table.AddMarkupContent(357, "\n");
                                table.OpenElement(358, "button");
                                table.AddAttribute(359, "type", "button");
                                table.AddAttribute(360, "class", "btn source-btn-secondary");
                                table.AddAttribute(361, "disabled", busy);
                                // Cancel is disabled along with the other source controls while
                                // busy.
                                table.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRename));
                                table.AddContent(363, L["SourceCancel"]);
                                table.CloseElement();
                                if (renameError is not null)
                                {
                                    table.OpenElement(364, "span");
                                    table.AddAttribute(365, "id", "source-rename-error");
                                    table.AddAttribute(366, "class", "field-error");
                                    table.AddAttribute(367, "role", "alert");
                                    table.AddContent(368, renameError);
                                    table.CloseElement();
                                }
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(369, "span");
                                table.AddAttribute(370, "class", "source-label");
                                table.AddContent(371, item.Label);
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.AddMarkupContent(372, "\n");

                            table.OpenElement(373, "td");
                            table.AddAttribute(374, "role", "cell");
                            table.AddAttribute(375, "data-label", L["SourceColumnAccount"]);
                            // Unlinked rows say so. Linked rows show the account name, or a dash
                            // when the account list lacks it.
                            if (item.AccountId is null)
                            {
                                table.OpenElement(376, "span");
                                table.AddAttribute(377, "class", "muted source-no-account");
                                table.AddContent(378, L["SourceNoAccount"]);
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(379, "span");
                                table.AddAttribute(380, "class", "source-account");
                                table.AddContent(381, AccountLabel(item.AccountId.Value) ?? "—");
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.AddMarkupContent(382, "\n");

                            table.OpenElement(383, "td");
                            table.AddAttribute(384, "role", "cell");
                            table.AddAttribute(385, "data-label", L["SourceColumnTool"]);
                            table.AddContent(386, L["SourceTool_" + item.Tool]);
                            table.CloseElement();
                            table.AddMarkupContent(387, "\n");

                            table.OpenElement(388, "td");
                            table.AddAttribute(389, "role", "cell");
                            table.AddAttribute(390, "data-label", L["SourceColumnFolder"]);
                            table.OpenElement(391, "code");
                            table.AddAttribute(392, "class", "path");
                            table.AddContent(393, item.RootPath);
                            table.CloseElement();
                            // A note follows the path when the folder does not exist.
                            if (!item.RootExists)
                            {
                                table.OpenElement(394, "span");
                                table.AddAttribute(395, "class", "muted source-missing");
                                table.AddMarkupContent(396, "· ");
                                table.AddContent(397, L["SourceFolderMissing"]);
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.AddMarkupContent(398, "\n");

                            table.OpenElement(399, "td");
                            table.AddAttribute(400, "role", "cell");
                            table.AddAttribute(401, "data-label", L["SourceColumnOrigin"]);
                            // Tool and origin names are looked up by enum name, so each enum value
                            // needs a matching resource.
                            table.AddContent(402, L["SourceOrigin_" + item.Origin]);
                            table.CloseElement();
                            table.AddMarkupContent(403, "\n");

                            table.OpenElement(404, "td");
                            table.AddAttribute(405, "role", "cell");
                            table.AddAttribute(406, "data-label", L["SourceColumnActive"]);
                            table.AddContent(407, L[item.Enabled ? "SourceActiveYes" : "SourceActiveNo"]);
                            table.CloseElement();
                            table.AddMarkupContent(408, "\n");

                            table.OpenElement(409, "td");
                            table.AddAttribute(410, "class", "num");
                            table.AddAttribute(411, "role", "cell");
                            table.AddAttribute(412, "data-label", L["SourceColumnRequests"]);
                            table.AddContent(413, Format.Int(item.Requests));
                            table.CloseElement();
                            table.AddMarkupContent(414, "\n");

                            table.OpenElement(415, "td");
                            table.AddAttribute(416, "role", "cell");
                            table.AddAttribute(417, "data-label", L["SourceColumnLastEvent"]);
                            // A source with no last event reads as never.
                            table.AddContent(418, item.LastEventAt is { } lastEvent
                                ? Format.DateTime(lastEvent)
                                : L["CollectionNever"].Value);
                            table.CloseElement();
                            table.AddMarkupContent(419, "\n");

                            table.OpenElement(420, "td");
                            table.AddAttribute(421, "role", "cell");
                            table.AddAttribute(422, "data-label", L["ExpensiveColumnAction"]);
                            table.OpenElement(423, "span");
                            table.AddAttribute(424, "class", "source-actions");
                            // The two branches differ only in the reference capture: only the row
                            // named by renameButtonRowId binds renameButton. Focus can then return
                            // to the exact button the rename form replaced. Because their sequence
                            // numbers differ, moving the capture to another row replaces that
                            // button element.
                            if (renameButtonRowId == item.Id)
                            {
                                table.OpenElement(425, "button");
                                table.AddAttribute(426, "type", "button");
                                table.AddAttribute(427, "class", "btn source-btn-secondary");
                                table.AddAttribute(428, "disabled", busy);
                                table.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(item)));
                                table.AddElementReferenceCapture(430, reference => renameButton = reference);
                                table.AddContent(431, L["SourceRename"]);
                                table.OpenElement(432, "span");
                                table.AddAttribute(433, "class", "sr-only");
                                table.AddContent(434, item.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(435, "button");
                                table.AddAttribute(436, "type", "button");
                                table.AddAttribute(437, "class", "btn source-btn-secondary");
                                table.AddAttribute(438, "disabled", busy);
                                table.AddAttribute(439, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(item)));
                                table.AddContent(440, L["SourceRename"]);
                                table.OpenElement(441, "span");
                                table.AddAttribute(442, "class", "sr-only");
                                table.AddContent(443, item.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            table.OpenElement(444, "button");
                            table.AddAttribute(445, "type", "button");
                            table.AddAttribute(446, "class", "btn source-btn-secondary");
                            table.AddAttribute(447, "disabled", busy);
                            // Each action button carries the row label in a visually hidden span,
                            // so screen readers hear which source it acts on.
                            table.AddAttribute(448, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(item)));
                            table.AddContent(449, L[item.Enabled ? "SourceDisable" : "SourceEnable"]);
                            table.OpenElement(450, "span");
                            table.AddAttribute(451, "class", "sr-only");
                            table.AddContent(452, item.Label);
                            table.CloseElement();
                            table.CloseElement();
                            // Removal is offered only for manually added sources with no recorded
                            // requests.
                            if (item.Origin == DataSourceOrigin.Manual && item.Requests == 0)
                            {
                                table.OpenElement(453, "button");
                                table.AddAttribute(454, "type", "button");
                                table.AddAttribute(455, "class", "btn source-btn-secondary");
                                table.AddAttribute(456, "disabled", busy);
                                table.AddAttribute(457, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemove(item.Id)));
                                table.AddContent(458, L["SourceRemove"]);
                                table.OpenElement(459, "span");
                                table.AddAttribute(460, "class", "sr-only");
                                table.AddContent(461, item.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            table.CloseElement();
                            // The confirmation group renders below the actions of the row being
                            // confirmed, and its confirm button is captured for focus.
                            if (confirmingId == item.Id)
                            {
                                table.OpenElement(462, "div");
                                table.AddAttribute(463, "class", "budget-confirm source-confirm");
                                table.AddAttribute(464, "role", "group");
                                table.AddAttribute(465, "aria-label", L["SourceConfirmGroup", item.Label]);
                                table.OpenElement(466, "p");
                                table.AddContent(467, L["SourceConfirmText", item.Label]);
                                table.CloseElement();
                                table.AddMarkupContent(468, "\n");
                                table.OpenElement(469, "button");
                                table.AddAttribute(470, "type", "button");
                                table.AddAttribute(471, "class", "btn source-btn-danger");
                                table.AddAttribute(472, "disabled", busy);
                                table.AddAttribute(473, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(item)));
                                table.AddElementReferenceCapture(474, reference => confirmButton = reference);
                                table.AddContent(475, L["SourceConfirmRemove"]);
                                table.CloseElement();
                                table.AddMarkupContent(476, "\n");
                                table.OpenElement(477, "button");
                                table.AddAttribute(478, "type", "button");
                                table.AddAttribute(479, "class", "btn source-btn-secondary");
                                table.AddAttribute(480, "disabled", busy);
                                table.AddAttribute(481, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRemove));
                                table.AddContent(482, L["SourceCancel"]);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.CloseElement();
                        }
                        table.CloseElement();
                        table.CloseElement();
                    }));
                    card.CloseComponent();
                }
            }
            // Success messages go into an always-present polite live region. Errors go into a
            // separate alert paragraph after it.
            card.OpenElement(483, "div");
            card.AddAttribute(484, "class", "source-feedback");
            card.AddAttribute(485, "role", "status");
            card.AddAttribute(486, "aria-live", "polite");
            if (sourceMessage is not null)
            {
                card.OpenElement(487, "p");
                card.AddAttribute(488, "class", "note is-success");
                card.AddContent(489, sourceMessage);
                card.CloseElement();
            }
            card.CloseElement();
            if (sourceError is not null)
            {
                card.OpenElement(490, "p");
                card.AddAttribute(491, "class", "field-error");
                card.AddAttribute(492, "role", "alert");
                card.AddContent(493, sourceError);
                card.CloseElement();
            }
            // The Detect button keeps the id sources-detect and is captured so RemoveAsync can
            // send focus here. It shows a working label while detecting.
            card.OpenElement(494, "div");
            card.AddAttribute(495, "class", "source-tools");
            card.OpenElement(496, "button");
            card.AddAttribute(497, "type", "button");
            card.AddAttribute(498, "class", "btn source-btn-secondary");
            card.AddAttribute(499, "id", "sources-detect");
            card.AddAttribute(500, "disabled", busy);
            card.AddAttribute(501, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectAsync));
            card.AddElementReferenceCapture(502, reference => detectButton = reference);
            card.AddContent(503, L[detecting ? "SourceDetecting" : "SourceDetect"]);
            card.CloseElement();
            card.AddMarkupContent(504, "\n");
            card.OpenElement(505, "span");
            card.AddAttribute(506, "class", "muted");
            card.AddContent(507, L["SourceDetectHint"]);
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(508, "\n\n");

            // Exact-folder form.
            card.OpenElement(509, "h3");
            card.AddAttribute(510, "id", "h-source-add");
            card.AddContent(511, L["SourceAddTitle"]);
            card.CloseElement();
            card.AddMarkupContent(512, "\n");
            card.OpenElement(513, "form");
            card.AddAttribute(514, "class", "source-add");
            card.AddAttribute(515, "novalidate");
            // AddAsync handles submission; preventDefault stops the browser from posting the form.
            card.AddAttribute(516, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddAsync));
            card.AddEventPreventDefaultAttribute(517, "onsubmit", true);
            card.AddAttribute(518, "aria-labelledby", "h-source-add");
            card.OpenElement(519, "div");
            card.AddAttribute(520, "class", "source-field");
            card.OpenElement(521, "label");
            card.AddAttribute(522, "for", "source-add-tool");
            card.AddContent(523, L["SourceAddTool"]);
            card.CloseElement();
            card.AddMarkupContent(524, "\n");
            card.OpenElement(525, "select");
            card.AddAttribute(526, "id", "source-add-tool");
            card.AddAttribute(527, "value", BindConverter.FormatValue(addTool));
            // A typed binder converts the selected option back to DataSourceTool on change.
            card.AddAttribute(528, "onchange", EventCallback.Factory.CreateBinder<DataSourceTool>(this, value => addTool = value, addTool));
            card.SetUpdatesAttributeName("value");
            // One option per DataSourceTool value, in declaration order.
            foreach (var tool in Enum.GetValues<DataSourceTool>())
            {
                card.OpenElement(529, "option");
                card.AddAttribute(530, "value", tool);
                card.AddContent(531, L["SourceTool_" + tool]);
                card.CloseElement();
            }
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(532, "\n");
            card.OpenElement(533, "div");
            card.AddAttribute(534, "class", "source-field source-field-wide");
            card.OpenElement(535, "label");
            card.AddAttribute(536, "for", "source-add-path");
            card.AddContent(537, L["SourceAddPath"]);
            card.CloseElement();
            card.AddMarkupContent(538, "\n");
            card.OpenElement(539, "input");
            card.AddAttribute(540, "id", "source-add-path");
            card.AddAttribute(541, "type", "text");
            card.AddAttribute(542, "autocomplete", "off");
            // The help text always describes the path input; the error id is added only while
            // addError is set.
            card.AddAttribute(543, "aria-describedby", addError is null ? "source-add-help" : "source-add-help source-add-error");
            card.AddAttribute(544, "aria-invalid", addError is null ? null : "true");
            card.AddAttribute(545, "value", BindConverter.FormatValue(addPath));
            card.AddAttribute(546, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => addPath = value, addPath));
            card.SetUpdatesAttributeName("value");
            card.CloseElement();
            card.AddMarkupContent(547, "\n");
            card.OpenElement(548, "span");
            card.AddAttribute(549, "id", "source-add-help");
            card.AddAttribute(550, "class", "muted");
            card.AddContent(551, L["SourceAddPathHelp"]);
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(552, "\n");
            card.OpenElement(553, "div");
            card.AddAttribute(554, "class", "source-field");
            card.OpenElement(555, "label");
            card.AddAttribute(556, "for", "source-add-label");
            card.AddContent(557, L["SourceAddLabel"]);
            card.CloseElement();
            card.AddMarkupContent(558, "\n");
            card.OpenElement(559, "input");
            card.AddAttribute(560, "id", "source-add-label");
            card.AddAttribute(561, "type", "text");
            card.AddAttribute(562, "autocomplete", "off");
            // The label field is optional; AddAsync checks only its length.
            card.AddAttribute(563, "value", BindConverter.FormatValue(addLabel));
            card.AddAttribute(564, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => addLabel = value, addLabel));
            card.SetUpdatesAttributeName("value");
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(565, "\n");
            card.OpenElement(566, "div");
            card.AddAttribute(567, "class", "source-field source-field-action");
            card.OpenElement(568, "button");
            card.AddAttribute(569, "type", "submit");
            card.AddAttribute(570, "class", "btn");
            card.AddAttribute(571, "id", "source-add-submit");
            // Disabled with every other source control while busy, and relabelled while this
            // form's own request runs.
            card.AddAttribute(572, "disabled", busy);
            card.AddContent(573, L[adding ? "SourceAdding" : "SourceAdd"]);
            card.CloseElement();
            card.CloseElement();
            if (addError is not null)
            {
                card.OpenElement(574, "p");
                card.AddAttribute(575, "id", "source-add-error");
                card.AddAttribute(576, "class", "field-error");
                card.AddAttribute(577, "role", "alert");
                card.AddContent(578, addError);
                card.CloseElement();
            }
            card.CloseElement();
            card.CloseElement();
            card.AddMarkupContent(579, "\n\n");

            // Accounts.
            card.OpenElement(580, "section");
            // Accounts card with the same loading, error, empty and list states as the sources
            // card.
            card.AddAttribute(581, "class", "card collection-accounts");
            card.AddAttribute(582, "aria-labelledby", "h-accounts");
            card.OpenElement(583, "h2");
            card.AddAttribute(584, "id", "h-accounts");
            card.AddContent(585, L["AccountsTitle"]);
            card.CloseElement();
            card.AddMarkupContent(586, "\n");
            card.OpenElement(587, "p");
            card.AddAttribute(588, "class", "muted");
            card.AddContent(589, L["AccountsIntro"]);
            card.CloseElement();
            if (accountsResult is null)
            {
                card.OpenElement(590, "p");
                card.AddAttribute(591, "class", "muted");
                card.AddAttribute(592, "role", "status");
                card.AddContent(593, L["Loading"]);
                card.CloseElement();
            }
            else if (!accountsResult.IsOk)
            {
                card.OpenElement(594, "p");
                card.AddAttribute(595, "class", "note is-error");
                card.AddAttribute(596, "role", "alert");
                card.AddContent(597, L["AccountsLoadFailed"]);
                card.CloseElement();
                card.AddMarkupContent(598, "\n");
                card.OpenElement(599, "button");
                card.AddAttribute(600, "type", "button");
                card.AddAttribute(601, "class", "btn");
                card.AddAttribute(602, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReloadAccountsAsync()));
                card.AddContent(603, L["TryAgain"]);
                card.CloseElement();
            }
            else if (accountsResult.Value!.Items.Count == 0)
            {
                card.OpenElement(604, "p");
                card.AddAttribute(605, "class", "muted");
                card.AddAttribute(606, "id", "accounts-none");
                card.AddContent(607, L["AccountsNone"]);
                card.CloseElement();
            }
            else
            {
                // The account table also sits inside a ScrollRegion labelled with its section
                // title.
                card.OpenComponent<ScrollRegion>(608);
                card.AddComponentParameter(609, "Label", L["AccountsTitle"].Value);
                card.AddAttribute(610, "ChildContent", (RenderFragment)(table =>
                {
                    table.OpenElement(611, "table");
                    table.AddAttribute(612, "class", "accounts-table stack");
                    table.AddAttribute(613, "role", "table");
                    table.OpenElement(614, "caption");
                    table.AddAttribute(615, "class", "sr-only");
                    table.AddContent(616, L["AccountsTitle"]);
                    table.CloseElement();
                    table.AddMarkupContent(617, "\n");
                    table.OpenElement(618, "thead");
                    table.AddAttribute(619, "role", "rowgroup");
                    table.OpenElement(620, "tr");
                    table.AddAttribute(621, "role", "row");
                    table.OpenElement(622, "th");
                    table.AddAttribute(623, "scope", "col");
                    table.AddAttribute(624, "role", "columnheader");
                    table.AddContent(625, L["AccountColumnLabel"]);
                    table.CloseElement();
                    table.AddMarkupContent(626, "\n");
                    table.OpenElement(627, "th");
                    table.AddAttribute(628, "scope", "col");
                    table.AddAttribute(629, "role", "columnheader");
                    table.AddContent(630, L["AccountColumnPlan"]);
                    table.CloseElement();
                    table.AddMarkupContent(631, "\n");
                    table.OpenElement(632, "th");
                    table.AddAttribute(633, "scope", "col");
                    table.AddAttribute(634, "role", "columnheader");
                    table.AddContent(635, L["AccountColumnLimit"]);
                    table.CloseElement();
                    table.AddMarkupContent(636, "\n");
                    table.OpenElement(637, "th");
                    table.AddAttribute(638, "scope", "col");
                    table.AddAttribute(639, "role", "columnheader");
                    table.AddContent(640, L["AccountColumnReset"]);
                    table.CloseElement();
                    table.AddMarkupContent(641, "\n");
                    table.OpenElement(642, "th");
                    table.AddAttribute(643, "scope", "col");
                    table.AddAttribute(644, "role", "columnheader");
                    table.AddContent(645, L["AccountColumnSources"]);
                    table.CloseElement();
                    table.AddMarkupContent(646, "\n");
                    table.OpenElement(647, "th");
                    table.AddAttribute(648, "scope", "col");
                    table.AddAttribute(649, "role", "columnheader");
                    table.AddContent(650, L["ExpensiveColumnAction"]);
                    table.CloseElement();
                    table.CloseElement();
                    table.CloseElement();
                    table.AddMarkupContent(651, "\n");
                    table.OpenElement(652, "tbody");
                    table.AddAttribute(653, "role", "rowgroup");
                    // Rows keep the order of the loaded account list; unlike sources, they are not
                    // regrouped.
                    foreach (var account in accountsResult.Value.Items)
                    {
                        table.OpenElement(654, "tr");
                        table.AddAttribute(655, "role", "row");
                        table.AddAttribute(656, "data-account-id", account.Id);
                        table.OpenElement(657, "th");
                        table.AddAttribute(658, "scope", "row");
                        table.AddAttribute(659, "role", "rowheader");
                        table.AddAttribute(660, "data-label", L["AccountColumnLabel"]);
                        // Same inline rename pattern as the sources table, driven by
                        // accountRenamingId and disabled by accountBusy.
                        if (accountRenamingId == account.Id)
                        {
                            table.OpenElement(661, "form");
                            table.AddAttribute(662, "class", "source-rename");
                            table.AddAttribute(663, "novalidate");
                            table.AddAttribute(664, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => RenameAccountAsync(account)));
                            table.AddEventPreventDefaultAttribute(665, "onsubmit", true);
                            table.OpenElement(666, "label");
                            table.AddAttribute(667, "class", "sr-only");
                            table.AddAttribute(668, "for", "account-rename-" + account.Id);
                            table.AddContent(669, L["AccountRenameLabel", account.Label]);
                            table.CloseElement();
                            table.AddMarkupContent(670, "\n");
                            table.OpenElement(671, "input");
                            table.AddAttribute(672, "id", "account-rename-" + account.Id);
                            table.AddAttribute(673, "type", "text");
                            table.AddAttribute(674, "autocomplete", "off");
                            table.AddAttribute(675, "aria-invalid", accountRenameError is null ? null : "true");
                            table.AddAttribute(676, "aria-describedby", accountRenameError is null ? null : "account-rename-error");
                            table.AddAttribute(677, "value", BindConverter.FormatValue(accountRenameText));
                            table.AddAttribute(678, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => accountRenameText = value, accountRenameText));
                            table.SetUpdatesAttributeName("value");
                            table.AddElementReferenceCapture(679, reference => accountRenameInput = reference);
                            table.CloseElement();
                            table.AddMarkupContent(680, "\n");
                            table.OpenElement(681, "button");
                            table.AddAttribute(682, "type", "submit");
                            table.AddAttribute(683, "class", "btn");
                            table.AddAttribute(684, "disabled", accountBusy);
                            table.AddContent(685, L["SourceSave"]);
                            table.CloseElement();
                            table.AddMarkupContent(686, "\n");
                            table.OpenElement(687, "button");
                            table.AddAttribute(688, "type", "button");
                            table.AddAttribute(689, "class", "btn source-btn-secondary");
                            table.AddAttribute(690, "disabled", accountBusy);
                            table.AddAttribute(691, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAccountRename));
                            table.AddContent(692, L["SourceCancel"]);
                            table.CloseElement();
                            if (accountRenameError is not null)
                            {
                                table.OpenElement(693, "span");
                                table.AddAttribute(694, "id", "account-rename-error");
                                table.AddAttribute(695, "class", "field-error");
                                table.AddAttribute(696, "role", "alert");
                                table.AddContent(697, accountRenameError);
                                table.CloseElement();
                            }
                            table.CloseElement();
                        }
                        else
                        {
                            table.OpenElement(698, "span");
                            table.AddAttribute(699, "class", "source-label account-label");
                            table.AddContent(700, account.Label);
                            table.CloseElement();
                        }
                        table.CloseElement();
                        table.AddMarkupContent(701, "\n");

                        table.OpenElement(702, "td");
                        table.AddAttribute(703, "role", "cell");
                        table.AddAttribute(704, "data-label", L["AccountColumnPlan"]);
                        // The plan select is not bound: its value comes from PlanShown and
                        // onchange calls ChangePlanAsync directly. It stays enabled while busy and
                        // signals the wait with aria-busy, so a change made then reaches the busy
                        // branch of ChangePlanAsync.
                        table.OpenElement(705, "select");
                        table.AddAttribute(706, "class", "account-plan");
                        table.AddAttribute(707, "id", "account-plan-" + account.Id);
                        table.AddAttribute(708, "aria-label", L["AccountPlanOf", account.Label]);
                        table.AddAttribute(709, "aria-busy", accountBusy ? "true" : null);
                        // PlanShown yields the blank value, the pending plan or the stored plan,
                        // in that order of precedence.
                        table.AddAttribute(710, "value", PlanShown(account));
                        table.AddAttribute(711, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangePlanAsync(account, e)));
                        // Keyed by account id, so each account keeps its own select element, and
                        // its native selection, when rows shift.
                        table.SetKey(account.Id);
                        foreach (var plan in Enum.GetValues<AccountPlan>())
                        {
                            table.OpenElement(712, "option");
                            // Option values are enum names, which is what ChangePlanAsync parses
                            // back.
                            table.AddAttribute(713, "value", plan.ToString());
                            table.AddContent(714, L["AccountPlan_" + plan]);
                            table.CloseElement();
                        }
                        table.CloseElement();
                        table.CloseElement();
                        table.AddMarkupContent(715, "\n");

                        table.OpenElement(716, "td");
                        table.AddAttribute(717, "role", "cell");
                        table.AddAttribute(718, "data-label", L["AccountColumnLimit"]);
                        table.AddContent(719, LimitText(account.HasFiveHourLimit));
                        table.CloseElement();
                        table.AddMarkupContent(720, "\n");

                        table.OpenElement(721, "td");
                        table.AddAttribute(722, "role", "cell");
                        table.AddAttribute(723, "data-label", L["AccountColumnReset"]);
                        // The reset cell shows the edit form for the row in accountResetEditingId.
                        // Every other row shows its current reset text and a Reset button.
                        if (accountResetEditingId == account.Id)
                        {
                            table.OpenElement(724, "form");
                            table.AddAttribute(725, "class", "account-reset-form");
                            table.AddAttribute(726, "novalidate");
                            table.AddAttribute(727, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => SaveWeeklyResetAsync(account)));
                            table.AddEventPreventDefaultAttribute(728, "onsubmit", true);
                            table.OpenElement(729, "label");
                            table.AddAttribute(730, "class", "sr-only");
                            table.AddAttribute(731, "for", "account-reset-day-" + account.Id);
                            table.AddContent(732, L["AccountResetDayLabel", account.Label]);
                            table.CloseElement();
                            table.AddMarkupContent(733, "\n");
                            table.OpenElement(734, "select");
                            table.AddAttribute(735, "id", "account-reset-day-" + account.Id);
                            table.AddAttribute(736, "class", "account-reset-day");
                            table.AddAttribute(737, "value", BindConverter.FormatValue(accountResetDay));
                            // A typed int binder: option values are day numbers and convert back
                            // to int on change.
                            table.AddAttribute(738, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => accountResetDay = value, accountResetDay));
                            table.SetUpdatesAttributeName("value");
                            table.AddElementReferenceCapture(739, reference => accountResetDaySelect = reference);
                            foreach (var day in WeekDays())
                            {
                                table.OpenElement(740, "option");
                                table.AddAttribute(741, "value", day);
                                table.AddContent(742, DayName(day));
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.AddMarkupContent(743, "\n");
                            table.OpenElement(744, "label");
                            table.AddAttribute(745, "class", "sr-only");
                            table.AddAttribute(746, "for", "account-reset-time-" + account.Id);
                            table.AddContent(747, L["AccountResetTimeLabel", account.Label]);
                            table.CloseElement();
                            table.AddMarkupContent(748, "\n");
                            table.OpenElement(749, "input");
                            table.AddAttribute(750, "id", "account-reset-time-" + account.Id);
                            table.AddAttribute(751, "class", "account-reset-time");
                            table.AddAttribute(752, "type", "time");
                            table.AddAttribute(753, "value", accountResetTime);
                            // A plain input handler, not a binder: the raw text is stored as is,
                            // with null becoming empty, and parsed only on save.
                            table.AddAttribute(754, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { accountResetTime = e.Value?.ToString() ?? string.Empty; }));
                            table.AddAttribute(755, "aria-invalid", accountResetError is null ? null : "true");
                            // The help span id includes the account id. The error span's id is
                            // fixed, since only one reset form is open at a time.
                            table.AddAttribute(756, "aria-describedby", accountResetError is null
                                ? $"account-reset-help-{account.Id}"
                                : $"account-reset-help-{account.Id} account-reset-error");
                            table.CloseElement();
                            table.AddMarkupContent(757, "\n");
                            table.OpenElement(758, "button");
                            table.AddAttribute(759, "type", "submit");
                            table.AddAttribute(760, "class", "btn");
                            table.AddAttribute(761, "disabled", accountBusy);
                            table.AddContent(762, L["SourceSave"]);
                            table.CloseElement();
                            // Clear is offered only when a reset day is stored.
                            if (account.WeeklyResetDay is not null)
                            {
                                table.OpenElement(763, "button");
                                table.AddAttribute(764, "type", "button");
                                table.AddAttribute(765, "class", "btn source-btn-secondary");
                                table.AddAttribute(766, "disabled", accountBusy);
                                table.AddAttribute(767, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ClearWeeklyResetAsync(account)));
                                table.AddContent(768, L["AccountResetClear"]);
                                table.OpenElement(769, "span");
                                table.AddAttribute(770, "class", "sr-only");
                                table.AddContent(771, account.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            table.OpenElement(772, "button");
                            table.AddAttribute(773, "type", "button");
                            table.AddAttribute(774, "class", "btn source-btn-secondary");
                            table.AddAttribute(775, "disabled", accountBusy);
                            table.AddAttribute(776, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelWeeklyReset));
                            table.AddContent(777, L["SourceCancel"]);
                            table.CloseElement();
                            table.AddMarkupContent(778, "\n");
                            table.OpenElement(779, "span");
                            table.AddAttribute(780, "id", "account-reset-help-" + account.Id);
                            table.AddAttribute(781, "class", "muted account-reset-help");
                            table.AddContent(782, L["AccountResetHelp"]);
                            table.CloseElement();
                            if (accountResetError is not null)
                            {
                                table.OpenElement(783, "span");
                                table.AddAttribute(784, "id", "account-reset-error");
                                table.AddAttribute(785, "class", "field-error");
                                table.AddAttribute(786, "role", "alert");
                                table.AddContent(787, accountResetError);
                                table.CloseElement();
                            }
                            table.CloseElement();
                        }
                        else
                        {
                            table.OpenElement(788, "span");
                            table.AddAttribute(789, "class", "account-reset-value");
                            table.AddContent(790, ResetText(account));
                            table.CloseElement();
                            // Same single-reference pattern as the Rename buttons: only the row in
                            // accountResetButtonRowId captures accountResetButton.
                            if (accountResetButtonRowId == account.Id)
                            {
                                table.OpenElement(791, "button");
                                table.AddAttribute(792, "type", "button");
                                table.AddAttribute(793, "class", "btn source-btn-secondary");
                                table.AddAttribute(794, "disabled", accountBusy);
                                table.AddAttribute(795, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartWeeklyReset(account)));
                                table.AddElementReferenceCapture(796, reference => accountResetButton = reference);
                                table.AddContent(797, L["AccountResetEdit"]);
                                table.OpenElement(798, "span");
                                table.AddAttribute(799, "class", "sr-only");
                                table.AddContent(800, account.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(801, "button");
                                table.AddAttribute(802, "type", "button");
                                table.AddAttribute(803, "class", "btn source-btn-secondary");
                                table.AddAttribute(804, "disabled", accountBusy);
                                table.AddAttribute(805, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartWeeklyReset(account)));
                                table.AddContent(806, L["AccountResetEdit"]);
                                table.OpenElement(807, "span");
                                table.AddAttribute(808, "class", "sr-only");
                                table.AddContent(809, account.Label);
                                table.CloseElement();
                                table.CloseElement();
                            }
                        }
                        table.CloseElement();
                        table.AddMarkupContent(810, "\n");

                        table.OpenElement(811, "td");
                        table.AddAttribute(812, "role", "cell");
                        table.AddAttribute(813, "data-label", L["AccountColumnSources"]);
                        // Names of the sources linked to this account, or a dash.
                        table.AddContent(814, SourceLabels(account));
                        table.CloseElement();
                        table.AddMarkupContent(815, "\n");

                        table.OpenElement(816, "td");
                        table.AddAttribute(817, "role", "cell");
                        table.AddAttribute(818, "data-label", L["ExpensiveColumnAction"]);
                        // The account Rename button follows the same capture rule, keyed by
                        // accountButtonRowId.
                        if (accountButtonRowId == account.Id)
                        {
                            table.OpenElement(819, "button");
                            table.AddAttribute(820, "type", "button");
                            table.AddAttribute(821, "class", "btn source-btn-secondary");
                            table.AddAttribute(822, "disabled", accountBusy);
                            table.AddAttribute(823, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAccountRename(account)));
                            table.AddElementReferenceCapture(824, reference => accountRenameButton = reference);
                            table.AddContent(825, L["AccountRename"]);
                            table.OpenElement(826, "span");
                            table.AddAttribute(827, "class", "sr-only");
                            table.AddContent(828, account.Label);
                            table.CloseElement();
                            table.CloseElement();
                        }
                        else
                        {
                            table.OpenElement(829, "button");
                            table.AddAttribute(830, "type", "button");
                            table.AddAttribute(831, "class", "btn source-btn-secondary");
                            table.AddAttribute(832, "disabled", accountBusy);
                            table.AddAttribute(833, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartAccountRename(account)));
                            table.AddContent(834, L["AccountRename"]);
                            table.OpenElement(835, "span");
                            table.AddAttribute(836, "class", "sr-only");
                            table.AddContent(837, account.Label);
                            table.CloseElement();
                            table.CloseElement();
                        }
                        table.CloseElement();
                        table.CloseElement();
                    }
                    table.CloseElement();
                    table.CloseElement();
                }));
                card.CloseComponent();
            }
            // Account feedback uses the same split as the sources card: a live region for success
            // and an alert for errors.
            card.OpenElement(838, "div");
            card.AddAttribute(839, "class", "account-feedback");
            card.AddAttribute(840, "role", "status");
            card.AddAttribute(841, "aria-live", "polite");
            if (accountMessage is not null)
            {
                card.OpenElement(842, "p");
                card.AddAttribute(843, "class", "note is-success");
                card.AddContent(844, accountMessage);
                card.CloseElement();
            }
            card.CloseElement();
            if (accountError is not null)
            {
                card.OpenElement(845, "p");
                card.AddAttribute(846, "class", "field-error");
                card.AddAttribute(847, "role", "alert");
                card.AddContent(848, accountError);
                card.CloseElement();
            }
            card.CloseElement();

            // One block per collected source.
            foreach (var s in status.Sources)
            {
                // One block per source in the status. Every id is suffixed with its DataSourceId,
                // so headings and their aria-labelledby pairs stay unique.
                card.OpenElement(849, "section");
                card.AddAttribute(850, "class", "collection-source");
                card.AddAttribute(851, "aria-labelledby", "h-source-" + s.DataSourceId);
                card.OpenElement(852, "h2");
                card.AddAttribute(853, "id", "h-source-" + s.DataSourceId);
                card.AddContent(854, L["CollectionSourceTitle", s.Label]);
                card.CloseElement();
                card.AddMarkupContent(855, "\n\n");

                card.OpenElement(856, "section");
                // The banner class carries the lower-cased state name for styling, for example
                // is-importing.
                card.AddAttribute(857, "class", "collection-banner is-" + s.State.ToString().ToLowerInvariant());
                card.AddAttribute(858, "aria-labelledby", "h-collection-state-" + s.DataSourceId);
                card.OpenElement(859, "h3");
                card.AddAttribute(860, "id", "h-collection-state-" + s.DataSourceId);
                // The heading uses "CollectionState_" plus the state, and the body line comes from
                // StateText as a status region.
                card.AddContent(861, L["CollectionState_" + s.State]);
                card.CloseElement();
                card.AddMarkupContent(862, "\n");
                card.OpenElement(863, "p");
                card.AddAttribute(864, "role", "status");
                card.AddContent(865, StateText(s));
                card.CloseElement();
                // Progress appears only during import and only when a file total is known, which
                // also keeps the division below from dividing by zero.
                if (s.State == CollectionState.Importing && s.FilesTotal > 0)
                {
                    // Multiplied in long before dividing, then clamped to 0–100. Example: 37 of
                    // 120 files gives 3700 / 120 = 30 after integer truncation. The bar then shows
                    // 30, and Format.Percent receives 0.30.
                    var percent = (int)Math.Clamp(s.FilesProcessed * 100L / s.FilesTotal, 0L, 100L);
                    card.OpenElement(866, "progress");
                    card.AddAttribute(867, "max", "100");
                    card.AddAttribute(868, "value", percent);
                    card.AddAttribute(869, "aria-label", L["CollectionProgressLabel"]);
                    card.CloseElement();
                    card.AddMarkupContent(870, "\n");
                    card.OpenElement(871, "p");
                    card.AddAttribute(872, "class", "muted");
                    card.AddContent(873, L["CollectionProgress", Format.Int(s.FilesProcessed), Format.Int(s.FilesTotal), Format.Percent(percent / 100m)]);
                    card.CloseElement();
                }
                card.CloseElement();
                card.AddMarkupContent(874, "\n\n");

                // Per-source grid: read details, file counts, errors and retention.
                card.OpenElement(875, "div");
                card.AddAttribute(876, "class", "collection-grid");
                card.OpenElement(877, "section");
                card.AddAttribute(878, "class", "card");
                card.AddAttribute(879, "aria-labelledby", "h-read-" + s.DataSourceId);
                card.OpenElement(880, "h3");
                card.AddAttribute(881, "id", "h-read-" + s.DataSourceId);
                card.AddContent(882, L["CollectionReadTitle"]);
                card.CloseElement();
                card.AddMarkupContent(883, "\n");
                card.OpenElement(884, "dl");
                card.AddAttribute(885, "class", "kv");
                card.OpenElement(886, "dt");
                card.AddContent(887, L["CollectionRoot"]);
                card.CloseElement();
                card.OpenElement(888, "dd");
                card.OpenElement(889, "code");
                card.AddAttribute(890, "class", "path");
                card.AddContent(891, s.RootPath);
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(892, "\n");
                card.OpenElement(893, "dt");
                card.AddContent(894, L["CollectionLastScan"]);
                card.CloseElement();
                card.OpenElement(895, "dd");
                card.AddContent(896, s.LastScanAt is { } lastScan
                    ? Format.DateTime(lastScan)
                    : L["CollectionNever"].Value);
                card.CloseElement();
                card.AddMarkupContent(897, "\n");
                card.OpenElement(898, "dt");
                card.AddContent(899, L["CollectionLastScanDuration"]);
                card.CloseElement();
                card.OpenElement(900, "dd");
                // Duration in milliseconds, or the never wording when none is recorded.
                card.AddContent(901, s.LastScanDurationMs is { } durationMs
                    ? L["CollectionDurationMs", Format.Int(durationMs)].Value
                    : L["CollectionNever"].Value);
                card.CloseElement();
                card.AddMarkupContent(902, "\n");
                card.OpenElement(903, "dt");
                card.AddContent(904, L["CollectionLastScanFiles"]);
                card.CloseElement();
                card.OpenElement(905, "dd");
                card.AddContent(906, Format.Int(s.LastScanNewFiles));
                card.CloseElement();
                card.AddMarkupContent(907, "\n");
                card.OpenElement(908, "dt");
                card.AddContent(909, L["CollectionLastScanRequests"]);
                card.CloseElement();
                card.OpenElement(910, "dd");
                card.AddContent(911, Format.Int(s.LastScanNewRequests));
                card.CloseElement();
                card.AddMarkupContent(912, "\n");
                card.OpenElement(913, "dt");
                card.AddContent(914, L["CollectionInitialImport"]);
                card.CloseElement();
                card.OpenElement(915, "dd");
                card.AddContent(916, s.InitialImportCompletedAt is { } imported
                    ? Format.DateTime(imported)
                    : L["CollectionNever"].Value);
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(917, "\n");
                card.OpenElement(918, "p");
                card.AddAttribute(919, "class", "muted");
                // A note on where the root path came from, chosen by RootNoteKey.
                card.AddContent(920, L[RootNoteKey(s.Origin)]);
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(921, "\n\n");

                card.OpenElement(922, "section");
                card.AddAttribute(923, "class", "card");
                card.AddAttribute(924, "aria-labelledby", "h-files-" + s.DataSourceId);
                card.OpenElement(925, "h3");
                card.AddAttribute(926, "id", "h-files-" + s.DataSourceId);
                card.AddContent(927, L["CollectionFilesTitle"]);
                card.CloseElement();
                card.AddMarkupContent(928, "\n");
                card.OpenElement(929, "dl");
                card.AddAttribute(930, "class", "kv");
                card.OpenElement(931, "dt");
                card.AddContent(932, L["CollectionFilesTotal"]);
                card.CloseElement();
                card.OpenElement(933, "dd");
                card.AddContent(934, Format.Int(s.FilesTotal));
                card.CloseElement();
                card.AddMarkupContent(935, "\n");
                card.OpenElement(936, "dt");
                card.AddContent(937, L["CollectionFilesProcessed"]);
                card.CloseElement();
                card.OpenElement(938, "dd");
                card.AddContent(939, Format.Int(s.FilesProcessed));
                card.CloseElement();
                card.AddMarkupContent(940, "\n");
                card.OpenElement(941, "dt");
                card.AddContent(942, L["CollectionFilesErrors"]);
                card.CloseElement();
                card.OpenElement(943, "dd");
                card.AddContent(944, Format.Int(s.FilesWithErrors));
                card.CloseElement();
                // The ignored-files row appears only when some files are ignored.
                if (s.FilesIgnored > 0)
                {
                    card.OpenElement(945, "dt");
                    card.AddContent(946, L["CollectionFilesIgnored"]);
                    card.CloseElement();
                    card.OpenElement(947, "dd");
                    card.AddContent(948, Format.Int(s.FilesIgnored));
                    card.CloseElement();
                }
                card.CloseElement();
                // A warning that lines were read but none became requests, with the ignored-line
                // count.
                if (ShowNoUsageRecognized(s))
                {
                    card.OpenElement(949, "p");
                    card.AddAttribute(950, "id", "no-usage-recognized-" + s.DataSourceId);
                    card.AddAttribute(951, "class", "note is-warning");
                    card.AddContent(952, Format.Plural("CollectionNoUsageRecognized", s.LinesIgnored));
                    card.CloseElement();
                }
                // An empty folder gets a note in addition to its zero counts.
                if (s.FilesTotal == 0)
                {
                    card.OpenElement(953, "p");
                    card.AddAttribute(954, "class", "muted");
                    card.AddContent(955, L["CollectionNoFiles"]);
                    card.CloseElement();
                }
                card.CloseElement();
                card.CloseElement();
                card.AddMarkupContent(956, "\n\n");

                card.OpenElement(957, "section");
                card.AddAttribute(958, "class", "card");
                card.AddAttribute(959, "aria-labelledby", "h-errors-" + s.DataSourceId);
                // Only the heading of the source in errorsFocusId gets tabindex -1 and binds
                // errorsHeading. Script can focus it, but Tab does not stop on it.
                if (errorsFocusId == s.DataSourceId)
                {
                    card.OpenElement(960, "h3");
                    card.AddAttribute(961, "id", "h-errors-" + s.DataSourceId);
                    card.AddAttribute(962, "tabindex", "-1");
                    card.AddElementReferenceCapture(963, reference => errorsHeading = reference);
                    card.AddContent(964, L["CollectionErrorsTitle"]);
                    card.CloseElement();
                }
                else
                {
                    card.OpenElement(965, "h3");
                    card.AddAttribute(966, "id", "h-errors-" + s.DataSourceId);
                    card.AddContent(967, L["CollectionErrorsTitle"]);
                    card.CloseElement();
                }
                card.OpenElement(968, "div");
                card.AddAttribute(969, "class", "ignore-feedback");
                card.AddAttribute(970, "role", "status");
                card.AddAttribute(971, "aria-live", "polite");
                // Ignore feedback appears only in the block of the source acted on.
                if (ignoreMessage is not null && ignoreSourceId == s.DataSourceId)
                {
                    card.OpenElement(972, "p");
                    card.AddAttribute(973, "class", "note is-success");
                    card.AddContent(974, ignoreMessage);
                    card.CloseElement();
                }
                card.CloseElement();
                if (ignoreError is not null && ignoreSourceId == s.DataSourceId)
                {
                    card.OpenElement(975, "p");
                    card.AddAttribute(976, "class", "field-error");
                    card.AddAttribute(977, "role", "alert");
                    card.AddContent(978, ignoreError);
                    card.CloseElement();
                }
                // With no errors, a success note appears; otherwise explanatory notes and the
                // error table follow.
                if (s.Errors.Count == 0)
                {
                    card.OpenElement(979, "p");
                    card.AddAttribute(980, "class", "note is-success");
                    card.AddContent(981, L["CollectionNoErrors"]);
                    card.CloseElement();
                }
                else
                {
                    card.OpenElement(982, "p");
                    card.AddAttribute(983, "class", "muted");
                    card.AddContent(984, L["CollectionErrorsNote"]);
                    card.CloseElement();
                    // An extra note appears when some files are ignored.
                    if (s.FilesIgnored > 0)
                    {
                        card.OpenElement(985, "p");
                        card.AddAttribute(986, "class", "muted");
                        card.AddContent(987, L["CollectionIgnoredNote"]);
                        card.CloseElement();
                    }
                    card.OpenComponent<ScrollRegion>(988);
                    card.AddComponentParameter(989, "Label", L["CollectionErrorsTitle"].Value);
                    card.AddAttribute(990, "ChildContent", (RenderFragment)(table =>
                    {
                        table.OpenElement(991, "table");
                        table.AddAttribute(992, "class", "collection-errors stack");
                        table.AddAttribute(993, "role", "table");
                        table.OpenElement(994, "caption");
                        table.AddAttribute(995, "class", "sr-only");
                        table.AddContent(996, L["CollectionErrorsTitle"]);
                        table.CloseElement();
                        table.AddMarkupContent(997, "\n");
                        table.OpenElement(998, "thead");
                        table.AddAttribute(999, "role", "rowgroup");
                        table.OpenElement(1000, "tr");
                        table.AddAttribute(1001, "role", "row");
                        table.OpenElement(1002, "th");
                        table.AddAttribute(1003, "scope", "col");
                        table.AddAttribute(1004, "role", "columnheader");
                        table.AddContent(1005, L["CollectionColumnFile"]);
                        table.CloseElement();
                        table.AddMarkupContent(1006, "\n");
                        table.OpenElement(1007, "th");
                        table.AddAttribute(1008, "scope", "col");
                        table.AddAttribute(1009, "class", "num");
                        table.AddAttribute(1010, "role", "columnheader");
                        table.AddContent(1011, L["CollectionColumnLine"]);
                        table.CloseElement();
                        table.AddMarkupContent(1012, "\n");
                        table.OpenElement(1013, "th");
                        table.AddAttribute(1014, "scope", "col");
                        table.AddAttribute(1015, "role", "columnheader");
                        table.AddContent(1016, L["CollectionColumnProblem"]);
                        table.CloseElement();
                        table.AddMarkupContent(1017, "\n");
                        table.OpenElement(1018, "th");
                        table.AddAttribute(1019, "scope", "col");
                        table.AddAttribute(1020, "role", "columnheader");
                        table.AddContent(1021, L["ColumnWhen"]);
                        table.CloseElement();
                        table.AddMarkupContent(1022, "\n");
                        table.OpenElement(1023, "th");
                        table.AddAttribute(1024, "scope", "col");
                        table.AddAttribute(1025, "role", "columnheader");
                        table.AddContent(1026, L["ExpensiveColumnAction"]);
                        table.CloseElement();
                        table.CloseElement();
                        table.CloseElement();
                        table.AddMarkupContent(1027, "\n");
                        table.OpenElement(1028, "tbody");
                        table.AddAttribute(1029, "role", "rowgroup");
                        foreach (var error in s.Errors)
                        {
                            // Copied into locals for the button lambdas below, so each callback
                            // acts on its own row's path and source.
                            var path = error.Path;
                            var sourceId = s.DataSourceId;
                            table.OpenElement(1030, "tr");
                            table.AddAttribute(1031, "role", "row");
                            // data-ignored carries the server's flag as the text "true" or
                            // "false".
                            table.AddAttribute(1032, "data-ignored", error.Ignored ? "true" : "false");
                            table.OpenElement(1033, "th");
                            table.AddAttribute(1034, "scope", "row");
                            table.AddAttribute(1035, "role", "rowheader");
                            table.AddAttribute(1036, "data-label", L["CollectionColumnFile"]);
                            table.OpenElement(1037, "code");
                            table.AddAttribute(1038, "class", "path");
                            table.AddContent(1039, path);
                            table.CloseElement();
                            table.CloseElement();
                            table.AddMarkupContent(1040, "\n");
                            table.OpenElement(1041, "td");
                            table.AddAttribute(1042, "class", "num");
                            table.AddAttribute(1043, "role", "cell");
                            table.AddAttribute(1044, "data-label", L["CollectionColumnLine"]);
                            // Errors without a line number show a dash.
                            table.AddContent(1045, error.Line is { } line ? Format.Int(line) : "—");
                            table.CloseElement();
                            table.AddMarkupContent(1046, "\n");
                            table.OpenElement(1047, "td");
                            table.AddAttribute(1048, "role", "cell");
                            table.AddAttribute(1049, "data-label", L["CollectionColumnProblem"]);
                            table.AddContent(1050, ErrorText(error.Code));
                            // The malformed-line count and the ignored badge are appended to the
                            // problem text when present.
                            if (error.MalformedLines > 0)
                            {
                                table.OpenElement(1051, "span");
                                table.AddAttribute(1052, "class", "muted");
                                table.AddMarkupContent(1053, "· ");
                                table.AddContent(1054, Format.Plural("CollectionMalformedLines", error.MalformedLines));
                                table.CloseElement();
                            }
                            if (error.Ignored)
                            {
                                table.OpenElement(1055, "span");
                                table.AddAttribute(1056, "class", "muted ignored-badge");
                                table.AddMarkupContent(1057, "· ");
                                table.AddContent(1058, L["CollectionIgnoredBadge"]);
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.AddMarkupContent(1059, "\n");
                            table.OpenElement(1060, "td");
                            table.AddAttribute(1061, "role", "cell");
                            table.AddAttribute(1062, "data-label", L["ColumnWhen"]);
                            table.AddContent(1063, Format.DateTime(error.LastSeenAt));
                            table.CloseElement();
                            table.AddMarkupContent(1064, "\n");
                            table.OpenElement(1065, "td");
                            table.AddAttribute(1066, "role", "cell");
                            table.AddAttribute(1067, "data-label", L["ExpensiveColumnAction"]);
                            table.OpenElement(1068, "span");
                            table.AddAttribute(1069, "class", "source-actions");
                            table.OpenElement(1070, "button");
                            table.AddAttribute(1071, "type", "button");
                            table.AddAttribute(1072, "class", "btn");
                            // Rescan is disabled by the same scanning flag as the toolbar button,
                            // so only one scan request is in flight at a time.
                            table.AddAttribute(1073, "disabled", scanning);
                            table.AddAttribute(1074, "aria-label", L["CollectionRescanOf", path]);
                            table.AddAttribute(1075, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScanAsync(path, sourceId)));
                            table.AddContent(1076, L["CollectionRescan"]);
                            table.CloseElement();
                            // The second button offers the opposite of the current ignored state.
                            // All of these buttons are disabled while ignoreBusy.
                            if (error.Ignored)
                            {
                                table.OpenElement(1077, "button");
                                table.AddAttribute(1078, "type", "button");
                                table.AddAttribute(1079, "class", "btn source-btn-secondary");
                                table.AddAttribute(1080, "disabled", ignoreBusy);
                                table.AddAttribute(1081, "aria-label", L["CollectionUnignoreOf", path]);
                                table.AddAttribute(1082, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetIgnoredAsync(sourceId, error, false)));
                                table.AddContent(1083, L["CollectionUnignore"]);
                                table.CloseElement();
                            }
                            else
                            {
                                table.OpenElement(1084, "button");
                                table.AddAttribute(1085, "type", "button");
                                table.AddAttribute(1086, "class", "btn source-btn-secondary");
                                table.AddAttribute(1087, "disabled", ignoreBusy);
                                table.AddAttribute(1088, "aria-label", L["CollectionIgnoreOf", path]);
                                table.AddAttribute(1089, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetIgnoredAsync(sourceId, error, true)));
                                table.AddContent(1090, L["CollectionIgnore"]);
                                table.CloseElement();
                            }
                            table.CloseElement();
                            table.CloseElement();
                            table.CloseElement();
                        }
                        table.CloseElement();
                        table.CloseElement();
                    }));
                    card.CloseComponent();
                }
                card.CloseElement();
                card.AddMarkupContent(1091, "\n\n");

                card.OpenElement(1092, "section");
                card.AddAttribute(1093, "class", "card");
                card.AddAttribute(1094, "aria-labelledby", "h-retention-" + s.DataSourceId);
                card.OpenElement(1095, "h3");
                card.AddAttribute(1096, "id", "h-retention-" + s.DataSourceId);
                card.AddContent(1097, L["CollectionRetentionTitle"]);
                card.CloseElement();
                // Example: no CleanupPeriodDays gives 30 days with the default wording, while a
                // value of 14 gives 14 days with the custom wording.
                var days = s.CleanupPeriodDays ?? DefaultCleanupDays;
                card.OpenElement(1098, "p");
                card.AddContent(1099, L[s.CleanupPeriodDays is null ? "CollectionRetentionDefault" : "CollectionRetentionCustom", Format.Plural("DayCount", days)]);
                card.CloseElement();
                card.AddMarkupContent(1100, "\n");
                card.OpenElement(1101, "p");
                card.AddAttribute(1102, "class", "muted");
                card.AddContent(1103, L["CollectionRetentionNote"]);
                card.CloseElement();
                card.CloseElement();
                card.CloseElement();
            }

            // Privacy note.
            card.OpenElement(1104, "section");
            card.AddAttribute(1105, "class", "card collection-privacy");
            card.AddAttribute(1106, "aria-labelledby", "h-privacy");
            // A decorative inline SVG icon, hidden from assistive technology by aria-hidden.
            card.AddMarkupContent(1107, "<svg class=\"collection-privacy-icon\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><rect x=\"5\" y=\"11\" width=\"14\" height=\"9\" rx=\"2\"></rect><path d=\"M8 11V8a4 4 0 0 1 8 0v3\"></path></svg>\n");
            card.OpenElement(1108, "div");
            card.OpenElement(1109, "h2");
            card.AddAttribute(1110, "id", "h-privacy");
            card.AddContent(1111, L["CollectionPrivacyTitle"]);
            card.CloseElement();
            card.AddMarkupContent(1112, "\n");
            card.OpenElement(1113, "p");
            card.AddContent(1114, L["CollectionPrivacyText"]);
            card.CloseElement();
            card.CloseElement();
            card.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Order matters here. The timer is disposed first so it queues no more polls, then the token
    /// is cancelled so running API calls stop, and only then is the token source disposed.
    /// </summary>
    public void Dispose()
    {
        timer?.Dispose();
        cts.Cancel();
        cts.Dispose();
    }
}
