namespace PixelStarships
{
    /// <summary>What a research improves (ResearchDesign.ResearchDesignType); 0 is none given.</summary>
    public enum ResearchDesignType
    {
        ConcurrentConstruction = 1,
        CrewLevelUpCost = 2,
        ModuleCapacity = 3,
        Paint = 4,
        StickerCapacity = 5
    }
}
