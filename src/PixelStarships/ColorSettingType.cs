namespace PixelStarships
{
    /// <summary>The three sliders of the ship colour picker.</summary>
    public enum ColorSettingType
    {
        Hue = 0,
        Saturation = 1,
        Brightness = 2
    }
}
