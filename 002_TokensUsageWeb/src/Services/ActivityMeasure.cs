namespace TokensUsage.Web.Services;

/// <summary>What the Activity strip's height encodes.</summary>
public enum ActivityMeasure
{
    /// <summary>The strip's height is cost.</summary>
    Cost,

    /// <summary>The strip's height is tokens.</summary>
    Tokens,
}
