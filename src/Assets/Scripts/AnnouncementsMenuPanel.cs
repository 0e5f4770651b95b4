/*
 * Fills the captain's log panel. On the first Awake it writes localized headings, and it takes the
 * news text and news image from SystemManager settings. Each ShowMenu refreshes the new-user line,
 * asks UserManager for rankings and builds the battle log. UpdateStarlog reads PvP battles since
 * the user's last login. It turns each finished battle into a localized, color-tagged summary with
 * either resource figures or a challenge sprite, and instantiates one starlogPrefab item for it
 * under starlogList. A static field lets only the first instance initialize, and any other
 * instance destroys itself when shown.
 */
using PixelStarships;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PixelStarships
{
    public class AnnouncementsMenuPanel : MenuPanel
    {
        /// <summary>
        /// Static, so every instance of this panel shares it. The first instance to run Awake
        /// stores its GameObject here, and ShowMenu compares against it to decide whether to show
        /// the panel or destroy it.
        /// </summary>
        private static GameObject singletonObject;

        public Text playerRankText;
        public Text newsTitleText;
        public Text noticeTitleText;

        public GameObject newsShotImage;
        public Text newsText;
        public Text newUsersText;

        public GameObject starlogList;
        public GameObject starlogPrefab;

        protected override void Awake()
        {
            // Only the first instance runs base.Awake and the text setup below. Later instances
            // skip all of it and are removed in ShowMenu.
            if (singletonObject == null)
            {
                singletonObject = this.gameObject;
                base.Awake();

                // Headings are localized once here, and ShowMenu does not rewrite them.
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("CAP LOG");
                // Placeholder text, shown until the rankings request made in ShowStarlog writes to
                // this same Text.
                playerRankText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Rank: Updating...");
                newsTitleText.text = string.Format("{0}!", SingletonManager<LocalizationManager>.Instance.GetLocalizedText("NEWS"));
                noticeTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("NOTICE");
                newsText.text = SingletonManager<SystemManager>.Instance.settings.News;

                // The news image is resolved in two steps: settings give a sprite id, and
                // SpriteManager maps it to a sprite whose SpriteKey is applied to newsShotImage.
                Singleton<SharedManager>.Instance.SetSpriteKey(newsShotImage, SingletonManager<SpriteManager>.Instance.GetSpriteById(SingletonManager<SystemManager>.Instance.settings.NewsSpriteId).SpriteKey);
            }
        }

        public override void ShowMenu()
        {
            // A duplicate that never claimed singletonObject in Awake is destroyed here instead of
            // shown.
            if (singletonObject == this.gameObject)
            {
                base.ShowMenu();
                // The count comes from settings and is re-read on every show, so unlike the Awake
                // texts it follows changes to NewUserCount.
                newUsersText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} new rookies have joined the galaxy today."), SingletonManager<SystemManager>.Instance.settings.NewUserCount);
                ShowStarlog();
            }
            else
            {
                Destroy(this.gameObject);
            }
        }

        public void ShowStarlog()
        {
            // Passes the Text component itself to UserManager.GetPlayerRankings; it is the same
            // component that got the "Rank: Updating..." placeholder in Awake.
            SingletonManager<UserManager>.Instance.GetPlayerRankings(playerRankText);
            UpdateStarlog();
        }

        public void UpdateStarlog()
        {
            // The battle query and the list transform are read before the async block. Only the
            // per-battle formatting and instantiation run inside it.
            var lastLoginDate = SingletonManager<UserManager>.Instance.user.LastLoginDate;
            var latestBattles = SingletonManager<BattleManager>.Instance.GetPvPBattlesFromDate(lastLoginDate, true, 25);
            var listTransform = starlogList.transform;
            // The work goes to SharedManager.RunActionAsync under the name "UpdateStarlog". Each
            // battle then spawns its item through a second async instantiate, so the items are
            // filled in by callbacks, not by this method directly.
            Singleton<SharedManager>.Instance.RunActionAsync("UpdateStarlog", delegate
            {
                foreach (var thisBattle in latestBattles)
                {
                    // Battles still being processed have no outcome to report, so they produce no
                    // list item.
                    if (thisBattle.OutcomeType == OutcomeType.Processing)
                    {
                        continue;
                    }

                    // These locals are declared inside the loop, so each instantiate callback
                    // captures its own set. The alpha stays 0 unless an outcome case below sets
                    // it, which leaves the result panel invisible for retreats and for unlisted
                    // outcomes.
                    var resultAlpha = 0f;
                    string resultString = string.Empty;
                    string mineralString = string.Empty;
                    string gasString = string.Empty;
                    string trophyString = string.Empty;
                    string infoString = string.Empty;
                    Sprite challengeResultSprite = null;
                    // Age of the battle in seconds. For example, a battle 90 seconds before
                    // CurrentTime gives 90.0, which is truncated to 90 when formatted below.
                    var date = (Singleton<SharedManager>.Instance.CurrentTime() - thisBattle.BattleDate).TotalSeconds;

                    var displayResultString = string.Empty;
                    // Battles without a ChallengeDesign are PvP and show resources, while
                    // challenge battles show only a sprite.
                    if (thisBattle.ChallengeDesign == null)
                    {
                        switch (thisBattle.OutcomeType)
                        {
                            case OutcomeType.AttackerRetreated:
                                // The player's side is found by comparing the attacking ship id
                                // with the player's ship id. Any battle where they differ is
                                // treated as the player defending.
                                if (thisBattle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} from {1}"), "<color=yellow>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RETREATED") + "</color>", "<color=white>" + thisBattle.DefendingShipName + "</color>");
                                }
                                else
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} Attack by {1}"), "<color=yellow>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("REPELLED") + "</color>", "<color=white>" + thisBattle.AttackingShipName + "</color>");
                                }
                                break;
                            // The resource fields are chosen by role, not by outcome. As attacker
                            // the player sees the Win* values, and as defender the Lose* values;
                            // red markup marks the case where the player lost.
                            case OutcomeType.AttackerWon:
                                if (thisBattle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} Attack on {1}"), "<color=lime>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SUCCESSFUL") + "</color>", "<color=white>" + thisBattle.DefendingShipName + "</color>");
                                    resultString = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("YOU WON") + ":";
                                    mineralString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinMineralsResult);
                                    gasString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinGasResult);
                                    trophyString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinTrophyResult);
                                }
                                else
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} Defense against {1}"), "<color=red>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FAILED") + "</color>", "<color=white>" + thisBattle.AttackingShipName + "</color>");
                                    resultString = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("YOU LOST") + ":";
                                    mineralString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseMineralsResult) + "</color>";
                                    gasString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseGasResult) + "</color>";
                                    trophyString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseTrophyResult) + "</color>";
                                }

                                // Alpha 1 makes the result panel visible, whereas
                                // AttackerRetreated leaves it at 0.
                                resultAlpha = 1f;
                                break;
                            case OutcomeType.DefenderWon:
                                if (thisBattle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} Attack on {1}"), "<color=red>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FAILED") + "</color>", "<color=white>" + thisBattle.DefendingShipName + "</color>");
                                    resultString = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("YOU LOST") + ":";
                                    mineralString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinMineralsResult) + "</color>";
                                    gasString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinGasResult) + "</color>";
                                    trophyString = "<color=red>" + Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.WinTrophyResult) + "</color>";

                                }
                                else
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} Defense against {1}"), "<color=lime>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SUCCESSFUL") + "</color>", "<color=white>" + thisBattle.AttackingShipName + "</color>");
                                    resultString = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("YOU WON") + ":";
                                    mineralString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseMineralsResult);
                                    gasString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseGasResult);
                                    trophyString = Singleton<SharedManager>.Instance.ConvertNumToString(thisBattle.LoseTrophyResult);
                                }
                                resultAlpha = 1f;
                                break;
                            // A draw gets a visible result panel, but all its resource strings
                            // stay empty. The opponent shown is the attacker if the player did not
                            // attack, otherwise the defender.
                            case OutcomeType.Draw:
                                displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=yellow>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("DRAW") + "</color>", "<color=white>" + ((thisBattle.AttackingShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId) ? thisBattle.AttackingShipName : thisBattle.DefendingShipName) + "</color>");
                                resultAlpha = 1f;
                                break;
                            default:
                                // Any other outcome prints the enum name itself, not a localized
                                // word, and keeps alpha 0.
                                displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=yellow>" + thisBattle.OutcomeType.ToString() + "</color>", "<color=white>" + ((thisBattle.AttackingShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId) ? thisBattle.AttackingShipName : thisBattle.DefendingShipName) + "</color>");
                                break;
                        }
                    }
                    else
                    {
                        // For challenges, only attacker-won and defender-won map to a win or a
                        // loss. Every other outcome, including a retreat, is shown as a draw with
                        // the draw sprite.
                        switch (thisBattle.OutcomeType)
                        {
                            case OutcomeType.AttackerWon:
                                if (thisBattle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=lime>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WON") + "</color>", "<color=white>" + thisBattle.DefendingShipName + "</color>");
                                    challengeResultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_Victory");
                                }
                                else
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=red>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LOST") + "</color>", "<color=white>" + thisBattle.AttackingShipName + "</color>");
                                    challengeResultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_Defeat");
                                }
                                break;
                            case OutcomeType.DefenderWon:
                                if (thisBattle.AttackingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=red>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LOST") + "</color>", "<color=white>" + thisBattle.DefendingShipName + "</color>");
                                    challengeResultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_Defeat");
                                }
                                else
                                {
                                    displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=lime>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WON") + "</color>", "<color=white>" + thisBattle.AttackingShipName + "</color>");
                                    challengeResultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_Victory");
                                }

                                break;
                            default:
                                displayResultString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} against {1}"), "<color=yellow>" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("DRAW") + "</color>", "<color=white>" + ((thisBattle.AttackingShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId) ? thisBattle.AttackingShipName : thisBattle.DefendingShipName) + "</color>");
                                challengeResultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AI_Battle_Draw");
                                break;
                        }
                    }



                    // The localized "{0} ago" is joined to ": {1}". The line therefore reads as
                    // the elapsed time in suffix format, a colon, and then the colored result
                    // text.
                    infoString = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("{0} ago") + ": {1}",
                        Singleton<SharedManager>.Instance.ConvertTimeToString((int)date, TimeFormat.Suffix),
                        displayResultString);
                    // Runs once per battle. The result is cast to GameObject and used directly, so
                    // the callback expects the instantiated prefab.
                    Singleton<SharedManager>.Instance.RunInstantiateAsync(starlogPrefab, listTransform, true, result =>
                    {
                        var starlogItem = result as GameObject;

                        // Scale and position are reset after the item is placed under
                        // listTransform, so it appears at unit size at the parent's origin.
                        starlogItem.transform.localScale =
                            Vector3.one;
                        starlogItem.transform.localPosition =
                            Vector3.zero;

                        var starlogMenuItem = starlogItem.GetComponent<StarlogMenuItem>();
                        // thisBattle is the foreach variable, and C# gives each iteration a fresh
                        // one. Each item therefore gets its own battle even though the callback
                        // runs later.
                        starlogMenuItem.battle = thisBattle;
                        starlogMenuItem.infoText.text = infoString;

                        // One of the two panels is activated per item, matching the branch chosen
                        // above. The resource panel's CanvasGroup alpha takes the value set there.
                        if (thisBattle.ChallengeDesign != null)
                        {
                            starlogMenuItem.challengeResultPanel.SetActive(true);

                            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(starlogMenuItem.challengeResultIcon, challengeResultSprite);

                        }
                        else
                        {
                            starlogMenuItem.resultPanel.SetActive(true);
                            starlogMenuItem.resultPanel.GetComponent<CanvasGroup>().alpha = resultAlpha;
                            starlogMenuItem.resultText.text = resultString;
                            starlogMenuItem.mineralText.text = mineralString;
                            starlogMenuItem.gasText.text = gasString;
                            starlogMenuItem.trophyText.text = trophyString;
                        }
                    });
                }
            }, false);
        }
    }
}
