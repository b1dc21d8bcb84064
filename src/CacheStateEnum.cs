namespace AlbeRix
{
    /// <summary>
    /// Values are ordered by trust, from none to full.
    /// </summary>
    public enum CacheStateEnum
    {
        Unknown = 0,
        PartialTrust = 1,
        FullTrust = 2
    }
}
