/*
 * Gives three probe states, with underlying values running from 0 for Ok to 2 for Down.
 */
namespace TokensUsage.Companion.Monitoring;

public enum ProbeState
{
    Ok,
    Attention,
    Down
}
