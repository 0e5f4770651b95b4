namespace PixelStarships
{
    /// <summary>What a room manufactures (RoomDesign.ManufactureType), as ItemType values.</summary>
    public static class ManufactureType
    {
        public const ItemType None = ItemType.None;
    }
}
