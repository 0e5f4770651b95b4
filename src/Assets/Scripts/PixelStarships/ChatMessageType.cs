namespace PixelStarships
{
    /// <summary>Kinds of chat message, as MessageType values: a chat message is one of the public channel.</summary>
    public static class ChatMessageType
    {
        public const MessageType Chat = MessageType.Public;
    }
}
