/*
 * Drives the missions menu, with a ranked multiplayer side (trophies, league, rank, a monthly
 * tournament countdown and an optional challenge event) and a singleplayer side of mission
 * buttons. ShowMenu refreshes both sides. UpdateSingleplayerPanel filters and orders the current
 * ship level's missions into validMissions and marks each one attemptable or not.
 * StartSinglePlayerMission later looks up the clicked button's index in that same list, downloads
 * the mission background and then loads the story scene. Two coroutines rewrite countdown texts
 * once per second, and the info buttons close this panel before opening another one.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System;

namespace PixelStarships
{
    public class MissionsMenuPanel : MenuPanel
    {
        /// <summary>
        /// Static, so it is shared across all instances: the first instance to wake claims it, and
        /// only that instance initialises itself in Awake and survives ShowMenu.
        /// </summary>
        private static GameObject singletonObject;

        public Text missionsMenuSingleplayerTitleText;
        public Text missionsMenuMultiplayerTitleText;


        public GameObject missionsMenuMultiplayerButton;
        /// <summary>
        /// The singleplayer button arrays are parallel by index: button x, its attempts panel x and
        /// its text x all describe validMissions[x].
        /// </summary>
        public GameObject[] missionsMenuSingleplayerButtons;
        public GameObject[] missionsMenuSingleplayerButtonAttemptsPanels;
        public Text[] missionsMenuSingleplayerButtonText;

        public GameObject missionsMenuTrophiesIcon;
        public Text missionsMenuTrophiesText;

        public GameObject missionsMenuLeagueIcon;
        public Text missionsMenuLeagueText;
        public GameObject missionsMenuLeagueInfoButton;

        public Text missionsMenuRankText;

        public GameObject missionsMenuMultiplayerPvPEventInfoButton;
        public Text missionsMenuMultiplayerPvPEventNameText;
        public Text missionsMenuMultiplayerPvPEventTimeText;

        public GameObject missionsMenuMultiplayerChallengeEventPanel;
        public Text missionsMenuMultiplayerChallengeEventNameText;
        public Text missionsMenuMultiplayerChallengeEventTimeText;
        public GameObject selectedRoom;


        /// <summary>
        /// Rebuilt on each UpdateSingleplayerPanel call; position x is the mission shown on button
        /// x, and StartSinglePlayerMission indexes it with the button index.
        /// </summary>
        List<MissionDesign> validMissions = new List<MissionDesign>();
        /// <summary>
        /// Loop conditions for the two countdown coroutines; each coroutine sets its own flag to
        /// true when it starts.
        /// </summary>
        bool pvpEventTimerStarted = false;
        bool challengeEventTimerStarted = false;

        /// <summary>
        /// Loaded from Resources in Awake and cloned once per daily attempt by
        /// BuildMissionAttemptBoxes.
        /// </summary>
        GameObject attemptsBoxPrefab;

        Sprite defaultMissionBoxSprite;
        Sprite specialMissionBoxSprite;

        /// <summary>
        /// Set by UpdateMultiplayerPanel and read each second by ChallengeEventTimer, so the
        /// countdown follows whatever challenge was stored last.
        /// </summary>
        ChallengeDesign currentChallenge;
        GameObject challengeMenu;

        /// <summary>
        /// Runs setup only for the first instance, while singletonObject is still null. It skips
        /// base.Awake and sprite or text setup for any later copy, which ShowMenu then destroys.
        /// Every mission button starts with the default sprite, and UpdateSingleplayerPanel swaps
        /// in the orange one for single-play missions.
        /// </summary>
        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;

                base.Awake();
                defaultMissionBoxSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("pveMissionDialog");
                specialMissionBoxSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("pveMissionDialogOrange");

                foreach(GameObject missionButton in missionsMenuSingleplayerButtons)
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(missionButton, defaultMissionBoxSprite);
                }

                Singleton<SharedManager>.Instance.SetSpriteKey(missionsMenuTrophiesIcon, "trophyIcon");
                Singleton<SharedManager>.Instance.SetSpriteKey(missionsMenuLeagueInfoButton, "infoMissileInfoButton");
                Singleton<SharedManager>.Instance.SetSpriteKey(missionsMenuMultiplayerPvPEventInfoButton, "infoMissileInfoButton");

                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Missions");
                attemptsBoxPrefab = Resources.Load("GenericCenterObject") as GameObject;

                missionsMenuSingleplayerTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Singleplayer Missions");
                missionsMenuMultiplayerTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ranked Multiplayer");

            }
        }

        public override void ShowMenu()
        {
            // A duplicate panel never shows and destroys itself, so only the instance recorded in
            // singletonObject is ever displayed.
            if (singletonObject == gameObject)
            {
                base.ShowMenu();
                UpdateMultiplayerPanel();
                UpdateSingleplayerPanel();
            }
            else
            {
                Destroy(gameObject);
            }
            
        }

        /// <summary>
        /// Checks ship health in three steps. Below 1 HP the battle is blocked with a popup. Below
        /// one percent of MaxHp the player must confirm first. Otherwise the battle starts at once.
        /// Example: MaxHp 2000 gives a threshold of 20, so HP 0 is blocked, HP 15 asks for
        /// confirmation and HP 25 starts directly.
        /// </summary>
        public void StartPvP()
        {
            if(uiManager.ShipCurrentHP < 1)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ship Damaged"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your ship is in a critical state! Please repair your ship first before going into battle."), true);
            }
            else if (uiManager.ShipCurrentHP < (gameManager.playerShipEntity.MaxHp / 100.0f))
            {
                // Wrapped in an Action so the battle only starts if the player accepts the options
                // panel.
                System.Action startBattle = () => {
                    StartBattle();
                };
                uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Ship Damaged"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your ship is under repair, are you sure you want to engage in combat?"), startBattle);
            }
            else
            {
                StartBattle();
            }
        }

        public void StartBattle()
        {
            // Turning the button off keeps further clicks from calling this again while the scene
            // change is under way.
            missionsMenuMultiplayerButton.GetComponent<Button>().interactable = false;
            // These static BattleManager fields are reset before the scene change so values left
            // in them from earlier are not carried into this battle.
            BattleManager.replayId = 0;
            BattleManager.revengeBattle = null;
            uiManager.GoToScene("BattleScene");
        }

        public void ShowChallengeMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Creates the challenge menu only if there is no live reference. After the instance is
            // destroyed, Unity's overloaded null check returns true again, so a later click builds
            // a new one.
            if (challengeMenu == null)
            {
                // Parented under the UI manager's menu panel, with scale and position reset so it
                // shows at normal size in the panel's centre.
                challengeMenu = Instantiate(Resources.Load("MenuPrefabs/ChallengeMenuPanel"), uiManager.menuPanel.transform) as GameObject;
                challengeMenu.transform.localScale = Vector3.one;
                challengeMenu.transform.localPosition = Vector3.zero;
                challengeMenu.SetActive(true);
                challengeMenu.GetComponent<ChallengeMenuPanel>().OpenMenu();
            }
        }

        /// <summary>
        /// Fills the ranked side from the current user. Rank text shows a placeholder until
        /// GetPlayerRankings, which is handed that Text, fills it. The tournament countdown
        /// coroutine is started on every call.
        /// </summary>
        public void UpdateMultiplayerPanel()
        {
            League playerLeague = SingletonManager<UserManager>.Instance.user.League;
            User User = SingletonManager<UserManager>.Instance.user;
            missionsMenuTrophiesText.text = User.Trophy.ToString();
            Singleton<SharedManager>.Instance.SetSpriteKey(missionsMenuLeagueIcon, playerLeague.LogoSprite.SpriteKey);
            missionsMenuLeagueText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("League") + ": " + playerLeague.LeagueName;
            missionsMenuRankText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Rank: Updating...");
            SingletonManager<UserManager>.Instance.GetPlayerRankings(missionsMenuRankText);

            StartCoroutine(MonthlyTournamentTimer());
            // The challenge panel is considered only for ship level 4 and up. Below that, the
            // panel is left however it already was.
            if (SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel > 3)
            {
                ChallengeDesign userChallengeDesign = SingletonManager<ChallengeManager>.Instance.GetChallengeDesignById(SingletonManager<UserManager>.Instance.user.ChallengeDesignId);
                currentChallenge = SingletonManager<ChallengeManager>.Instance.CurrentChallenge;
                // An expired challenge stored on the user takes priority and shows "Expired" with
                // no countdown. Only when that does not apply is the global current challenge
                // shown, and only while its EndDate is still in the future.
                if(userChallengeDesign != null && userChallengeDesign.EndDate < Singleton<SharedManager>.Instance.CurrentTime())
                {
                    missionsMenuMultiplayerChallengeEventPanel.SetActive(true);
                    missionsMenuMultiplayerChallengeEventNameText.text = userChallengeDesign.Name;
                    missionsMenuMultiplayerChallengeEventTimeText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Expired");
                }
                else if(currentChallenge != null && currentChallenge.EndDate > Singleton<SharedManager>.Instance.CurrentTime())
                {
                    missionsMenuMultiplayerChallengeEventPanel.SetActive(true);
                    missionsMenuMultiplayerChallengeEventNameText.text = currentChallenge.Name;
                    StartCoroutine(ChallengeEventTimer());
                }
            }
        }

        /// <summary>
        /// Builds validMissions from the missions for the ship's level and then syncs every button
        /// to it. Buttons past the list's end are hidden, and missions past the button count get no
        /// button.
        /// </summary>
        public void UpdateSingleplayerPanel()
        {
            List<MissionDesign> missionsThisLevel = SingletonManager<MissionManager>.Instance.GetMissionsAtLevel(SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel);
            List<int> completedMissions = SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds;

            validMissions.Clear();
            DateTime currentTime = Singleton<SharedManager>.Instance.CurrentTime();
            // Midnight at the start of today. Battles that ended after it count as today's
            // attempts.
            DateTime day = new DateTime(currentTime.Year, currentTime.Month, currentTime.Day);
            // A mission is kept only if all of these hold: it is not a single-play mission the
            // user already finished, its prerequisite is 0 or completed, and its AvailableTo is
            // still in the future.
            foreach (MissionDesign missionDesign in missionsThisLevel.ToArray())
            {
                if (missionDesign.IsSinglePlay && completedMissions.Contains(missionDesign.MissionDesignId))
                    continue;

                if(missionDesign.RequiredMissionDesignId == 0 || completedMissions.Contains(missionDesign.RequiredMissionDesignId))
                {
                    if(missionDesign.AvailableTo > currentTime)
                    {
                        validMissions.Add(missionDesign);
                    }
                }
            }

            // Moves repeatable missions to the last slots
            foreach(MissionDesign missionDesign in validMissions.ToArray())
            {
                if (!missionDesign.IsSinglePlay)
                {
                    validMissions.Remove(missionDesign);
                    validMissions.Add(missionDesign);
                }
            }

            for (int x = 0; x < missionsMenuSingleplayerButtons.Length; x++)
            {
                if (x < validMissions.Count)
                {
                    missionsMenuSingleplayerButtons[x].SetActive(true);
                    MissionDesign designToDisplay = validMissions[x];

                    // Narrowed to battles for this mission that ended after midnight today. The
                    // count of those drives both the attempt pips and the daily-limit check.
                    List<Battle> missionsPlayedToday = SingletonManager<BattleManager>.Instance.GetBattlesWithMissionDesignId(designToDisplay.MissionDesignId);
                    {
                        List<Battle> newList = new List<Battle>();
                        foreach (Battle battleToCheck in missionsPlayedToday.ToArray())
                        {
                            if (battleToCheck.BattleEndDate > day)
                            {
                                newList.Add(battleToCheck);
                            }
                        }
                        missionsPlayedToday = newList;
                    }

                    Dictionary<int, int> dailyAttempts = SingletonManager<UserManager>.Instance.user.DailyMissionsAttempted;
                        
                    // Switches the buttons type (Mission or Special Mission)
                    if (designToDisplay.IsSinglePlay)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(missionsMenuSingleplayerButtons[x], specialMissionBoxSprite);
                        missionsMenuSingleplayerButtonText[x].color = Color.white;
                        missionsMenuSingleplayerButtonAttemptsPanels[x].SetActive(false);
                    }
                    else
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(missionsMenuSingleplayerButtons[x], defaultMissionBoxSprite);
                        missionsMenuSingleplayerButtonText[x].color = new Color32(102, 188, 234, 255);

                        // Shows attempt pips if this mission has a daily attempt limit
                        if (designToDisplay.MaxAttemptsPerDay > 0)
                        {
                            missionsMenuSingleplayerButtonAttemptsPanels[x].SetActive(true);
                            BuildMissionAttemptBoxes(missionsMenuSingleplayerButtonAttemptsPanels[x], missionsPlayedToday.Count, designToDisplay.MaxAttemptsPerDay);
                        }
                        else
                        {
                            missionsMenuSingleplayerButtonAttemptsPanels[x].SetActive(false);
                        }
                    }
                    TimeSpan timeLeft = designToDisplay.AvailableTo - currentTime;
                    // A countdown is added only when under 3650 days are left. A later AvailableTo
                    // is shown as the bare title.
                    if (designToDisplay.AvailableTo > currentTime && timeLeft.TotalDays < 3650)
                    {
                        missionsMenuSingleplayerButtonText[x].text = designToDisplay.MissionTitle + "\n" + Singleton<SharedManager>.Instance.ConvertTimeToString((int)timeLeft.TotalSeconds, TimeFormat.Suffix);
                    }
                    else
                    {
                        missionsMenuSingleplayerButtonText[x].text = designToDisplay.MissionTitle;
                    }

                    // Example: a limit of 3 with 3 battles today greys the text and sets
                    // canAttempt to false. With 2 battles, or with a limit of 0, canAttempt is
                    // true.
                    if (designToDisplay.MaxAttemptsPerDay <= missionsPlayedToday.Count && designToDisplay.MaxAttemptsPerDay > 0)
                    {
                        missionsMenuSingleplayerButtonText[x].color = Singleton<SharedManager>.Instance.colorPresets["lightGray"];
                        // Stored on the MissionDesign object itself; StartSinglePlayerMission
                        // reads it to decide between starting and showing the daily-limit popup.
                        designToDisplay.canAttempt = false;
                    }
                    else
                    {
                        designToDisplay.canAttempt = true;
                    }

                    if(designToDisplay.AvailableEveryXDays > 1)
                    {
                        missionsMenuSingleplayerButtons[x].GetComponent<Image>().color = Color.red;
                    }
                }
                else
                {
                    missionsMenuSingleplayerButtons[x].SetActive(false);
                }
                
            }
        }

        /// <summary>
        /// Clears the panel and then creates max pips, with the first current ones filled. Example:
        /// current 2 and max 3 give filled, filled, empty. When current is at or above max, all
        /// pips are filled.
        /// </summary>
        public void BuildMissionAttemptBoxes(GameObject parent, int current, int max)
        {
            Singleton<SharedManager>.Instance.DestroyAllChildObjects(parent.transform);

            for (int x = 0; x < max; x++)
            {
                GameObject attemptBox = Instantiate(attemptsBoxPrefab, parent.transform);
                attemptBox.transform.localScale = Vector3.one;
                attemptBox.transform.localPosition = Vector3.zero;

                if (x < current)
                {
                    Singleton<SharedManager>.Instance.SetSpriteKey(attemptBox, "MissionProgressFilled");
                }
                else
                {
                    Singleton<SharedManager>.Instance.SetSpriteKey(attemptBox, "MissionProgressEmpty");
                }
            }
        }

        /// <summary>
        /// The index is the button's position and maps directly into validMissions. An index at or
        /// past the list's count does nothing beyond the click sound.
        /// </summary>
        public void StartSinglePlayerMission(int index)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (index < validMissions.Count)
            {
                if (validMissions[index].canAttempt)
                {
                    // Uses the same one-percent-of-MaxHp threshold as StartPvP, but only asks for
                    // confirmation. There is no hard block at zero HP here.
                    if (TempSingleton<MainSceneUIManager>.Instance.ShipCurrentHP < (TempSingleton<MainSceneController>.Instance.playerShipEntity.MaxHp / 100.0f))
                    {
                        System.Action startMission = () => {
                            // The lambda reads validMissions[index] when the player confirms, not
                            // when the panel opens.
                            StartStorySceneForMission(validMissions[index]);
                        };
                        TempSingleton<MainSceneUIManager>.Instance.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WARNING!"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your ship is under repair, are you sure you want to engage in combat?"), startMission);
                    }
                    else
                    {
                        StartStorySceneForMission(validMissions[index]);
                    }
                }
                else
                {
                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Daily Limit Reached"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You must wait 24hrs before attempting this mission again."), true);
                }
            }
        }

        /// <summary>
        /// Publishes the mission through StorySceneController's static field. It then queues the
        /// background sprite's image file for download, and StorySceneAssetsDownloadComplete runs
        /// once that is done.
        /// </summary>
        public void StartStorySceneForMission(MissionDesign thisMissionDesign)
        {
            StorySceneController.currentMission = thisMissionDesign;
            System.Collections.Stack requiredFileIDs = new System.Collections.Stack();
            requiredFileIDs.Push(SingletonManager<SpriteManager>.Instance.GetSpriteById(thisMissionDesign.BackgroundSpriteId).ImageFileId);

            if (TutorialManager.tutorialing)
            {
                // During the tutorial the tutorial overlay is faded out first, and the download
                // starts after a 0.5 second delay.
                SingletonManager<TutorialManager>.Instance.fadeOutTut();
                Singleton<SharedManager>.Instance.DelayAction(delegate ()
                {
                    uiManager.StartDownloadAssets(requiredFileIDs, StorySceneAssetsDownloadComplete);
                }, 0.5f);
            }
            else
            {
                uiManager.StartDownloadAssets(requiredFileIDs, StorySceneAssetsDownloadComplete);
            }
        }

        public void StorySceneAssetsDownloadComplete()
        {
            // The scene change is passed as the close callback, so the story scene loads only
            // after this menu finishes closing.
            CloseMenu(new System.Action(() => uiManager.GoToScene("StoryScene")), false);
        }

        /// <summary>
        /// Counts down to midnight on the first day of the next month, refreshing once per second
        /// while the flag stays true. Example: at noon on the 15th of a 31-day month, 16.5 days are
        /// left, which is 1,425,600 seconds.
        /// </summary>
        public IEnumerator MonthlyTournamentTimer()
        {
            pvpEventTimerStarted = true;
            while (pvpEventTimerStarted)
            {
                DateTime currentTime = Singleton<SharedManager>.Instance.CurrentTime();
                DateTime day = new DateTime(currentTime.Year, currentTime.Month, 1);
                DateTime firstDayOfNextMonth = day.AddMonths(1);
                int timeRemaining = (int)(firstDayOfNextMonth - currentTime).TotalSeconds;
                // The month number is cast to the Month enum, and its name is used as the
                // localization key for the tournament title.
                missionsMenuMultiplayerPvPEventNameText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(((Month)currentTime.Month).ToString()) + " " + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Tournament");
                missionsMenuMultiplayerPvPEventTimeText.text = Singleton<SharedManager>.Instance.ConvertTimeToString(timeRemaining, TimeFormat.Suffix);
                yield return new WaitForSeconds(1.0f);
            }
        }

        /// <summary>
        /// Does nothing if no current challenge is set. Otherwise it counts down to
        /// currentChallenge.EndDate, re-read every second.
        /// </summary>
        public IEnumerator ChallengeEventTimer()
        {
            if (currentChallenge != null)
            {
                challengeEventTimerStarted = true;
                while (challengeEventTimerStarted)
                {
                    DateTime currentTime = Singleton<SharedManager>.Instance.CurrentTime();
                    DateTime endDate = currentChallenge.EndDate;
                    int timeRemaining = (int)(endDate - currentTime).TotalSeconds;

                    missionsMenuMultiplayerChallengeEventTimeText.text = Singleton<SharedManager>.Instance.ConvertTimeToString(timeRemaining, TimeFormat.Suffix);
                    yield return new WaitForSeconds(1.0f);
                }
            }
        }

        /// <summary>
        /// The tournament panel opens from the close callback, after this menu has closed.
        /// </summary>
        public void TournamentInfoButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            CloseMenu(new System.Action(() => uiManager.OpenMenuPanel("TournamentMenuPanel")), false);
        }

        /// <summary>
        /// Same close-then-open pattern as the tournament button, here for the league panel.
        /// </summary>
        public void LeagueInfoButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            CloseMenu(new System.Action(() => uiManager.OpenMenuPanel("LeagueMenuPanel")), false);
        }
    }
}
