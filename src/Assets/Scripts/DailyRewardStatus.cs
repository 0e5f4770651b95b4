namespace PixelStarships
{
    /// <summary>Bits of User.DailyRewardStatus: Box is set once the daily box is opened.</summary>
    public enum DailyRewardStatus
    {
        Box = 1
    }
}
