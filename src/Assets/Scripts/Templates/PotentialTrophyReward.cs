namespace PixelStarships
{
    /// <summary>Trophies to win against a matched opponent compared with the usual.</summary>
    public enum PotentialTrophyReward
    {
        LOWER = 0,
        EVEN = 1,
        HIGHER = 2
    }
}
