using Microsoft.AspNetCore.Components;
using TokensUsage.Web.Services;

namespace TokensUsage.Web.Components;

/// <summary>
/// Shows the loading/error/empty state of an API result, or the child content once a value
/// is available.
/// </summary>
public partial class ApiStateView<TValue> where TValue : class
{
    // The id counter lives in the non-generic ApiStateViewIds below: a static field here would be
    // separate for each closed generic type, so two TValue types could hand out the same id.

    [Parameter] public ApiResult<TValue>? Result { get; set; }

    [Parameter, EditorRequired] public RenderFragment<TValue> ChildContent { get; set; } = null!;

    [Parameter] public Func<TValue, bool>? IsEmpty { get; set; }

    [Parameter] public string? EmptyTitle { get; set; }

    [Parameter] public string? EmptyText { get; set; }

    [Parameter] public EventCallback OnRetry { get; set; }

    [Parameter] public int HeadingLevel { get; set; } = 2;

    /// <summary>
    /// Each instance takes its own id once, so several state cards on one page never share an
    /// aria-labelledby target.
    /// </summary>
    private readonly string TitleId = $"state-title-{Interlocked.Increment(ref ApiStateViewIds.counter)}";

    /// <summary>Creates a heading element whose id is the one the outer &lt;section&gt; links to with aria-labelledby.</summary>
    private RenderFragment Heading(string text) => builder =>
    {
        // Levels outside 2..6 are pinned to that range, so HeadingLevel 1 still renders h2 and 9
        // renders h6.
        builder.OpenElement(0, $"h{Math.Clamp(HeadingLevel, 2, 6)}");
        builder.AddAttribute(1, "id", TitleId);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    /// <summary>Authority (host:port) of this browser app's origin, built from BaseUri.</summary>
    private string Authority => new Uri(Navigation.BaseUri).Authority;
}

/// <summary>
/// Shared by every closed generic instance, so ids stay unique on the page across all TValue
/// types.
/// </summary>
file static class ApiStateViewIds
{
    internal static int counter;
}
