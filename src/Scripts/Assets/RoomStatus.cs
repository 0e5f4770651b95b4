namespace PixelStarships
{
    /// <summary>State of a room (Room.RoomStatus). UnderConstruction is the other name of Building.</summary>
    public enum RoomStatus
    {
        Normal = 0,
        Inactive = 1,
        Inventory = 2,
        Building = 3,
        Upgrading = 4,
        /// <summary>
        /// Same value as Building, so a room in either state compares equal to both names.
        /// </summary>
        UnderConstruction = Building
    }
}
