namespace PixelStarships
{
    /// <summary>An item's kind within its type (ItemDesign.ItemSubType). The equipment kinds are bits, matched against CharacterDesign.EquipmentMask.</summary>
    public enum ItemSubType
    {
        EquipmentHead = 1,
        EquipmentBody = 2,
        EquipmentLeg = 4,
        EquipmentWeapon = 8,
        EquipmentAccessory = 16,
        MineralPack = 32,
        GasPack = 64,
        Immunity = 128,
        Revive = 256,
        Scratchy = 512,
        Module = 1024,
        Skin = 2048,
        Sticker = 4096,
        Artifact = 8192
    }
}
