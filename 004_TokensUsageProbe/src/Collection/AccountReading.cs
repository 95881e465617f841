namespace TokensUsage.Probe.Collection;

/// <summary>
/// What an adapter learns about the provider account a source is using right now; the
/// adapters' account files enrich (read-only) what usage files only carry.
/// <c>ExternalId</c> is the <b>stable account identifier</b> the tool needs to notice a
/// switch. Everything else found in those files - emails, tokens, regions - stays outside
/// this contract.
/// </summary>
public sealed record AccountReading(string ExternalId, string? OrganizationId, string? BillingType)
{
    // Account identifiers are personal data: this record must never reach a log or debug dump
    // verbatim. The in-memory values stay intact for upsert comparisons.
    public override string ToString() => "AccountReading { (redacted) }";
}

/// <param name="ErrorType">Only the failure kind (e.g. the exception type name); never a parser message, which could echo file content.</param>
public sealed record AccountReadResult(
    AccountReading? Account,
    AccountReadStatus Status,
    string? ErrorType = null)
{
    /// <summary>
    /// Reports only whether an account exists, never its fields, so the result can be logged
    /// without exposing identifiers.
    /// </summary>
    public override string ToString() =>
        $"AccountReadResult {{ Status = {Status}, HasAccount = {Account is not null}, ErrorType = {ErrorType} }}";
}
