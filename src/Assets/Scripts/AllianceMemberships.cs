namespace PixelStarships
{
    /// <summary>Alliance ranks by their soldier names, as AllianceMembership values.</summary>
    public static class AllianceMemberships
    {
        public const AllianceMembership Soldier = AllianceMembership.Member;
    }
}
