namespace PixelStarships
{
    /// <summary>What a cell of the friends list shows.</summary>
    public enum FriendCellType
    {
        Friend = 0,
        FacebookInvite = 1,
        AddFriend = 2,
        GroupChat = 3
    }
}
