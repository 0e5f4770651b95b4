namespace PixelStarships
{
    /// <summary>How a crew member is being controlled.</summary>
    public enum CharacterControlMode
    {
        None = 0
    }
}
