namespace PixelStarships
{
    /// <summary>Which part of a crew a CharacterPart is; 0 is the head.</summary>
    public enum CharacterPartType
    {
        Body = 1,
        Leg = 2
    }
}
