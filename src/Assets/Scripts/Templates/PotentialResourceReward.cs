namespace PixelStarships
{
    /// <summary>How rich a matched opponent's resources are, poorest first.</summary>
    public enum PotentialResourceReward
    {
        BARREN = 0,
        POOR = 1,
        MEDIUM = 2,
        WEALTHY = 3,
        JACKPOT = 4
    }
}
