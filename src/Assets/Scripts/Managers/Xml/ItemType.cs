namespace PixelStarships
{
    /// <summary>What an item is; ItemDesign.ItemType and RoomDesign.ManufactureType (the server's XML gives the name).</summary>
    public enum ItemType
    {
        None = 0,
        Mineral = 1,
        Gas = 2,
        Equipment = 3,
        Missile = 4,
        Craft = 5,
        Android = 6
    }
}
