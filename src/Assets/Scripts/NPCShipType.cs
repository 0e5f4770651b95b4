namespace PixelStarships
{
    /// <summary>Kind of visiting NPC ship (DropShipBehavior.shipType).</summary>
    public enum NPCShipType
    {
        DailyShip = 0,
        CargoShip = 1
    }
}
