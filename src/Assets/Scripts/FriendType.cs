namespace PixelStarships
{
    /// <summary>Relation to a friend-list entry (Friend.FriendType): 0 and 1 are friends one can chat with.</summary>
    public enum FriendType
    {
        /// <summary>
        /// The numbers are explicit, so reordering members does not change what existing values
        /// mean.
        /// </summary>
        FriendTypeFriend = 0,
        FriendTypeFacebookFriend = 1,
        FriendTypeInvited = 2,
        FriendTypeApproval = 3,
        FriendTypeIgnore = 4,
        FriendTypeAbuse = 5
    }
}
