namespace PixelStarships
{
    /// <summary>A craft's state: flying to its target, then attacking it.</summary>
    public enum CraftStates
    {
        Fly = 0,
        Attack = 1
    }
}
