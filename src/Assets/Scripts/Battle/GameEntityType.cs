namespace PixelStarships
{
    /// <summary>Kind of battle entity (GameEntity.gameEntityType).</summary>
    public enum GameEntityType
    {
        Room = 0,
        Character = 1,
        Craft = 2,
        Rocket = 3,
        Laser = 4,
        Module = 5
    }
}
