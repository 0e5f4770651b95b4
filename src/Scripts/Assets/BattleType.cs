/*
 * PVP is 0, PVPLocked is 1 and PVPRevenge is 2, by declaration order.
 */
namespace PixelStarships
{
    public enum BattleType
    {
        PVP,
        PVPLocked,
        PVPRevenge
    }
}
