namespace PixelStarships
{
    /// <summary>Kind of ship design (ShipDesign.ShipType); 0 is a player's own ship.</summary>
    public enum ShipType
    {
        /// <summary>
        /// Set to 1 so that a default ShipType (0) never means Alliance.
        /// </summary>
        Alliance = 1
    }
}
