using TokensUsage.Contracts;

namespace TokensUsage.Probe.Features.Accounts;

/// <summary>
/// Os textos do contrato para o plano de uma conta: <c>accounts.plan</c> guarda o texto neutro
/// (ver <see cref="AccountPlan"/>).
/// </summary>
internal static class AccountPlans
{
    /// <summary>
    /// Diz se o texto de entrada é um plano do contrato (o parâmetro
    /// <c>plan</c> do <c>PATCH /api/accounts/{id}</c> é o próprio texto neutro, ver
    /// <see cref="AccountPlan"/>). <c>false</c> quando o texto não pertence ao domínio.
    /// </summary>
    public static bool IsValidText(string text) => TryParse(text, out _);

    /// <summary>
    /// Converte o texto gravado: textos fora do domínio (inclusive os com sufixo
    /// <c>_INFERRED</c>) caem em <see cref="AccountPlan.Unknown"/> de propósito.
    /// </summary>
    public static AccountPlan FromText(string text) => TryParse(text, out AccountPlan plan) ? plan : AccountPlan.Unknown;

    /// <summary>
    /// O plano tem limite de 5h? <c>null</c> quando o texto não diz: o plano
    /// <c>unknown</c> ou um plano fora do domínio conhecido.
    /// </summary>
    public static bool? HasFiveHourLimit(AccountPlan plan) => plan switch
    {
        AccountPlan.Pro or AccountPlan.Max or AccountPlan.Ultra => true,
        AccountPlan.Api or AccountPlan.UltraVerified => false,
        _ => null,
    };

    /// <summary>
    /// O texto gravado é o texto neutro do contrato (ver <see cref="AccountPlan"/>), e só ele.
    /// Textos com sufixo (<c>_INFERRED</c>) ou capitalizados caem em <c>false</c>.
    /// </summary>
    private static bool TryParse(string text, out AccountPlan plan)
    {
        // The comparison is ordinal and case-sensitive: "Pro" or "pro_INFERRED" do not match, and
        // the input is never trimmed.
        switch (text)
        {
            case "unknown": plan = AccountPlan.Unknown; return true;
            case "pro": plan = AccountPlan.Pro; return true;
            case "max": plan = AccountPlan.Max; return true;
            case "ultra": plan = AccountPlan.Ultra; return true;
            case "ultra_verified": plan = AccountPlan.UltraVerified; return true;
            case "api": plan = AccountPlan.Api; return true;
            // The out value must be assigned on every path; callers ignore it when the result is
            // false.
            default: plan = default; return false;
        }
    }
}
