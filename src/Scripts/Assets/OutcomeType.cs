namespace PixelStarships
{
    /// <summary>Result of a battle (Battle.OutcomeType); the number is what FinaliseBattle sends as clientOutcomeType.</summary>
    public enum OutcomeType
    {
        /// <summary>
        /// These numbers are sent to the server, so never renumber them.
        /// </summary>
        Playing = 0,
        Processing = 1,
        AttackerWon = 2,
        DefenderWon = 3,
        AttackerRetreated = 4,
        Draw = 5
    }
}
