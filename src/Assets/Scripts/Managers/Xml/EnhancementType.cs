namespace PixelStarships
{
    /// <summary>The stat an equipment item raises (ItemDesign.EnhancementType); 0 is no enhancement.</summary>
    public enum EnhancementType
    {
        /// <summary>
        /// Numeric values are part of the stored data, so renumbering changes what existing items
        /// raise.
        /// </summary>
        None = 0,
        Hp = 1,
        Attack = 2,
        Repair = 3,
        Ability = 4,
        Stamina = 5,
        Pilot = 6,
        Shield = 7,
        Engine = 8,
        Weapon = 9,
        FireResistance = 10
    }
}
