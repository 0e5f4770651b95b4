namespace PixelStarships
{
    /// <summary>
    /// The command a character was given in an adventure battle.
    /// </summary>
    public class AdventureCommand
    {
    }
}
