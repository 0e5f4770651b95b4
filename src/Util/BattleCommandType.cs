namespace PixelStarships
{
    /// <summary>Kind of battle command (Command.CommandType).</summary>
    public enum BattleCommandType
    {
        SetTarget = 0,
        SetItem = 1,
        SetRoomPower = 2,
        UseSpecialPower = 3,
        Escape = 4
    }
}
