namespace PixelStarships
{
    /// <summary>Rank in an alliance, lowest first (User.AllianceMembership): promotion adds 1 up to CoFounder, ranks above 2 manage members. Captain, Membership1 and Membership2 are other names of ranks.</summary>
    public enum AllianceMembership
    {
        None = 0,
        Applicant = 1,
        Member = 2,
        Elder = 3,
        CoFounder = 4,
        Founder = 5,
        Captain = Elder,
        Membership1 = Member,
        Membership2 = Elder
    }
}
