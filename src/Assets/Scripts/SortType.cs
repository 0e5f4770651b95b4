namespace PixelStarships
{
    /// <summary>Crew sort order, stepped through by the sort button (0 to 9).</summary>
    public enum SortType
    {
        LVL = 0,
        HP = 1,
        ATK = 2,
        RPR = 3,
        ABL = 4,
        STA = 5,
        PLT = 6,
        SHL = 7,
        ENG = 8,
        WPN = 9
    }
}
