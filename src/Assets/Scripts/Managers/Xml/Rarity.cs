namespace PixelStarships
{
    /// <summary>Rarity of a crew or item design, lowest first: a crew shows (int)Rarity + 1 badges.</summary>
    public enum Rarity
    {
        Common = 0,
        Elite = 1,
        Unique = 2,
        Epic = 3,
        Hero = 4,
        Special = 5,
        Legendary = 6
    }
}
