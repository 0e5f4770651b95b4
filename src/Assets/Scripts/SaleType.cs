namespace PixelStarships
{
    /// <summary>What the current sale gives for free (settings SaleType, LimitedCatalogType); 0 is a starbux sale.</summary>
    public enum SaleType
    {
        Character = 1,
        Room = 2,
        Item = 3
    }
}
