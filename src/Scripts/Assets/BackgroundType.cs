namespace PixelStarships
{
    /// <summary>When a background is shown (Background.BackgroundType).</summary>
    public enum BackgroundType
    {
        /// <summary>
        /// Explicit values keep these numbers stable if members are reordered.
        /// </summary>
        Main = 0,
        Day = 1,
        Both = 2
    }
}
