namespace PixelStarships
{
    /// <summary>Whether a time string gets unit suffixes.</summary>
    public enum TimeFormat
    {
        NoSuffix = 0,
        Suffix = 1
    }
}
