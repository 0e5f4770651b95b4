namespace PixelStarships
{
    /// <summary>Tutorial steps that start a phase, by step number (User.TutorialStatus). TutorialManager resumes a phase at its step, forwards past done phases (7, 18, 23, 29, 32, 37, 42, 50, 53, 54) and ends at 59.</summary>
    public enum TutorialStep
    {
        ShowWelcome = 1,
        PlaceMiningRoom = 4,
        WaitMineral = 5,
        TapMissionButton = 8,
        FirstBattleStart = 9,
        Aim = 15,
        SelectUpgradeCharacter = 19,
        DesUpgradeBedroom = 24,
        TapStoreForRecruit = 30,
        AchievementDescription = 33,
        AssignJobOverview = 38,
        SecondBattleTapMissionButton = 43,
        TapShipUpgradeButton = 51,
        ExpShipUpgraded = 55,
        OpenArenaMenu = 56,
        EndPhase = 59
    }
}
