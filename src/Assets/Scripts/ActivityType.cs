/*
 * Numbers the kinds of activity a message can report, with explicit values that stay fixed if
 * members are reordered.
 */
namespace PixelStarships
{
    /// <summary>What a message reports besides its text (Message.ActivityType).</summary>
    public enum ActivityType
    {
        /// <summary>
        /// Zero, so an unset field of this type reads as None.
        /// </summary>
        None = 0,
        Application = 1,
        Joined = 2,
        MembershipChanged = 3,
        AllianceSettingsUpdated = 4,
        Replay = 5,
        Invited = 6,
        Unfriended = 7,
        MarketSold = 8,
        Reward = 9,
        RewardCollected = 10,
        DeviceLogin = 11,
        BattleMatched = 12,
        BattleLoadProgress = 13
    }
}
