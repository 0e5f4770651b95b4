namespace PixelStarships
{
    /// <summary>Whether a tutorial step waits for a tap or for the game.</summary>
    public enum TutorialType
    {
        Tap = 0,
        Wait = 1
    }
}
