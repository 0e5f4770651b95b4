namespace PixelStarships
{
    /// <summary>When a downloadable file is needed (File.FileDownloadCategory).</summary>
    public enum FileDownloadCategory
    {
        None = 0,
        NewGame = 1,
        MainScene = 2,
        BattleScene = 3,
        ScratchyScene = 4
    }
}
