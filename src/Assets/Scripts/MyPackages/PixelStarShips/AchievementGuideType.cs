namespace PixelStarships
{
    /// <summary>Guide kind of an achievement design (AchievementDesign.GuideType); 0 is none.</summary>
    public enum AchievementGuideType
    {
        /// <summary>
        /// The only value tested; designs of this type go after all others when sorted by guide
        /// type.
        /// </summary>
        Type = 1
    }
}
