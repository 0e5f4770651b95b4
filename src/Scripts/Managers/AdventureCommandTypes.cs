namespace PixelStarships
{
    /// <summary>Commands of an adventure turn, by the command button index.</summary>
    public enum AdventureCommandTypes
    {
        Attack = 0,
        Defend = 1,
        Wait = 2
    }
}
