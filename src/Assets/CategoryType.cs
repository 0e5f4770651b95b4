namespace PixelStarships
{
    /// <summary>Shop category of a room.</summary>
    public enum CategoryType
    {
        None = 0,
        Weapon = 1,
        Defence = 2,
        Support = 3,
        Resources = 4
    }
}
