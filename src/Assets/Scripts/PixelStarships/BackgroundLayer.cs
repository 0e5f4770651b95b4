namespace PixelStarships
{
    /// <summary>The main scene's background layers, by the layer index.</summary>
    public enum BackgroundLayer
    {
        Far = 0,
        Medium = 1,
        Close = 2
    }
}
