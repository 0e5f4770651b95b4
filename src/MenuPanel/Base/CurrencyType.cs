namespace PixelStarships
{
    /// <summary>Currency of a price; the number is the index the price buttons pass to SellItemMenuPanel.SetSaleType.</summary>
    public enum CurrencyType
    {
        Unknown = 0,
        Starbux = 1,
        Mineral = 2,
        Gas = 3
    }
}
