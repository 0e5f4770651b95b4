namespace PixelStarships
{
    /// <summary>A crew's special ability (CharacterDesign.SpecialAbilityType). The number indexes CharacterManager.specialAbilityNames and the ability sprites (2702 + number); each ability has its effect name and its icon name.</summary>
    public enum SpecialAbilityType
    {
        None = 0,
        HealSelfHp = 1,
        HealSameRoomCharacters = 2,
        AddReload = 3,
        DeductReload = 4,
        HealRoomHp = 5,
        DamageToRoom = 6,
        DamageToSameRoomCharacters = 7,
        DamageToCurrentEnemy = 8,
        Fire = 9,
        Teleport = 10,
        Freeze = 11,
        SetFire = 12,
        FirstAid = HealSelfHp,
        HealingRain = HealSameRoomCharacters,
        CaptainCommand = AddReload,
        CriticalHack = DeductReload,
        UrgentRepair = HealRoomHp,
        Disassemble = DamageToRoom,
        PoisonGas = DamageToSameRoomCharacters,
        AimingWeakness = DamageToCurrentEnemy,
        Ice = Freeze
    }
}
