using Microsoft.JSInterop;

namespace TokensUsage.Web;

/// <summary>The dashboard's cultures (pt-BR, the default, and en) and the browser store of the choice.</summary>
public static class AppCultures
{
    public const string Default = "pt-BR";

    private static readonly string[] Supported = [Default, "en"];

    public static bool IsSupported(string? name) => name is not null && Supported.Contains(name, StringComparer.Ordinal);

    /// <summary>The stored culture, or <see cref="Default"/> when none (or an unknown one) is stored.</summary>
    public static async Task<string> GetStoredAsync(IJSRuntime js)
    {
        try
        {
            var stored = await js.InvokeAsync<string?>("tokensUsageCulture.get");
            return IsSupported(stored) ? stored! : Default;
        }
        catch (JSException)
        {
            return Default;
        }
    }

    public static async Task<bool> TryStoreAsync(IJSRuntime js, string name)
    {
        try
        {
            return await js.InvokeAsync<bool>("tokensUsageCulture.set", name);
        }
        catch (JSException)
        {
            return false;
        }
    }
}
