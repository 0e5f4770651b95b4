namespace PixelStarships
{
    /// <summary>What a room does (RoomDesign.RoomType); All stands for every room where a room type is asked for.</summary>
    public enum RoomType
    {
        /// <summary>
        /// The values start at 1: a default RoomType (0) has no name, and no room type equals it.
        /// </summary>
        Command = 1,
        Lift = 2,
        Wall = 3,
        Corridor = 4,
        Reactor = 5,
        Storage = 6,
        Bedroom = 7,
        Laser = 8,
        Missile = 9,
        Cannon = 10,
        Teleport = 11,
        Stealth = 12,
        AntiCraft = 13,
        Carrier = 14,
        Android = 15,
        Research = 16,
        Training = 17,
        Council = 18,
        Shield = 19,
        Engine = 20,
        Medical = 21,
        Radar = 22,
        Trap = 23,
        All = 24
    }
}
