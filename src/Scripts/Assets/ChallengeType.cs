namespace PixelStarships
{
    /// <summary>Kind of challenge (ChallengeDesign.ChallengeType); 0 is none given.</summary>
    public enum ChallengeType
    {
        /// <summary>
        /// No member is 0, so a default value matches no named member.
        /// </summary>
        Defence = 1
    }
}
