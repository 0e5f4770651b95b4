namespace PixelStarships
{
    /// <summary>What a selection button stands for (ButtonData.buttonType).</summary>
    public enum ButtonType
    {
        Room = 0,
        Character = 1,
        Module = 2,
        Item = 3
    }
}
