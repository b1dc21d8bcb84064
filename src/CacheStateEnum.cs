namespace AlbeRix
{
    /// <summary>
    /// Values are ordered by trust, from none to full. NoTrust and Untrusted are other names for
    /// Unknown: no cache that can be used.
    /// </summary>
    public enum CacheStateEnum
    {
        Unknown = 0,
        NoTrust = Unknown,
        Untrusted = Unknown,
        PartialTrust = 1,
        FullTrust = 2
    }
}
