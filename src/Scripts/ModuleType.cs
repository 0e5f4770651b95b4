namespace PixelStarships
{
    /// <summary>Kind of defence module (ItemDesign.ModuleType); 0 is none.</summary>
    public enum ModuleType
    {
        /// <summary>
        /// ModuleEntity places only WaterSprinkler modules specially, at room height minus 23.
        /// </summary>
        WaterSprinkler = 1,
        Trap = 2,
        Sandbag = 3
    }
}
