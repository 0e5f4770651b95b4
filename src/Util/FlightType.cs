namespace PixelStarships
{
    /// <summary>How a missile flies (MissileDesign.FlightType): straight ones are lasers, the others rockets.</summary>
    public enum FlightType
    {
        Straight = 1
    }
}
