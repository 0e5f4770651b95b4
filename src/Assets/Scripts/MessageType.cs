namespace PixelStarships
{
    /// <summary>Channel a chat message belongs to (Message.MessageType).</summary>
    public enum MessageType
    {
        Public = 0,
        Alliance = 1,
        Market = 2,
        Private = 3,
        System = 4,
        Battle = 5
    }
}
