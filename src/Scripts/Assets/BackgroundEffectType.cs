namespace PixelStarships
{
    /// <summary>Effect of a background (Background.BackgroundEffectType): a nebula drifts slower and wider.</summary>
    public enum BackgroundEffectType
    {
        /// <summary>
        /// Explicit values keep these numbers stable if members are reordered.
        /// </summary>
        Normal = 0,
        Nebula = 1
    }
}
