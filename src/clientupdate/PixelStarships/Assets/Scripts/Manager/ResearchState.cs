namespace PixelStarships
{
    /// <summary>State of a research (Research.ResearchState); 0 is none given.</summary>
    public enum ResearchState
    {
        Researching = 1,
        Completed = 2
    }
}
