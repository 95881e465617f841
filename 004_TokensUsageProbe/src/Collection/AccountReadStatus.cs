namespace TokensUsage.Probe.Collection;

/// <summary>Outcome of reading a root's quota account.</summary>
public enum AccountReadStatus
{
    /// <summary>The account was read.</summary>
    Read,

    /// <summary>There is no account file.</summary>
    NoFile,

    /// <summary>The file holds no account.</summary>
    NoAccount,

    /// <summary>The file could not be read.</summary>
    Unreadable,
}
