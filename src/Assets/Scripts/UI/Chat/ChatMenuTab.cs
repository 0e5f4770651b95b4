namespace PixelStarships
{
    /// <summary>The chat menu's tabs, in the order of the tab buttons (TabClicked index).</summary>
    public enum ChatMenuTab
    {
        Public = 0,
        Alliance = 1,
        Market = 2,
        Friends = 3,
        Inbox = 4,
        Settings = 5
    }
}
