namespace PixelStarships
{
    /// <summary>Colour of the border drawn around a crew's body parts.</summary>
    public enum CharacterPartBorderColor
    {
        Black = 0,
        White = 1,
        Green = 2,
        DarkGreen = 3,
        Red = 4,
        Yellow = 5,
        Blue = 6,
        Donated = 7
    }
}
