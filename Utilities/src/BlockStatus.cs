namespace Utilities
{
    /// <summary>
    /// The state of one category of a block rule. ASK comes first, so a new rule asks.
    /// </summary>
    public enum BlockStatus
    {
        ASK,
        ALLOW,
        BLOCK,
        OFF
    }
}
