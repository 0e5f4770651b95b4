namespace PixelStarships
{
    /// <summary>The chat channels whose messages MessageManager loads.</summary>
    public enum ChatChannel
    {
        Public = 0,
        Alliance = 1,
        Private = 2,
        Market = 3,
        Inbox = 4
    }
}
