namespace PixelStarships
{
    /// <summary>How a challenge is scored (ChallengeDesign.ChallengeScoringType): the game counts wins against ChallengeScoringArgument.</summary>
    public enum ChallengeScoringType
    {
        /// <summary>
        /// Sole member, and 0 is also the type's default value.
        /// </summary>
        Wins = 0
    }
}
