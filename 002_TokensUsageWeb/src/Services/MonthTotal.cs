namespace TokensUsage.Web.Services;

// Coste y tokens acumulados de un mes; Partial marca un mes con datos incompletos.
public sealed record MonthTotal(int Year, int Month, decimal Cost, decimal Tokens, bool Partial);
