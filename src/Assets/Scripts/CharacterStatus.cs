namespace PixelStarships
{
    /// <summary>What a crew member is doing; picks its animation.</summary>
    public enum CharacterStatus
    {
        Stand = 0,
        Move = 1,
        Attack = 2,
        Action = 3
    }
}
