/*
 * Fills a league table panel from the league list, with one UI row per league starting at the
 * list's second entry, and highlights the player's current league in yellow. A static field lets
 * only the first awakened instance run this setup. Any later instance skips setup and destroys
 * itself when shown, so a single panel stays in use.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PixelStarships
{
    public class LeagueMenuPanel : MenuPanel
    {
        /// <summary>
        /// Holds the instance that claimed setup; Unity's overloaded null check also treats a
        /// destroyed object as null, so a new panel can claim it once the old one is gone.
        /// </summary>
        private static GameObject singletonObject;

        public GameObject[] leagueIcons;
        public GameObject[] leagueTrophyIcons;
        public Text[] leagueNameText;
        public Text[] leagueBonusText;
        public Text[] leagueTrophyRangeText;

        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;

                base.Awake();
                League playerLeague = SingletonManager<UserManager>.Instance.user.League;
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("League");

                for (int x = 0; x < leagueTrophyIcons.Length; x++)
                {
                    Singleton<SharedManager>.Instance.SetSpriteKey(leagueTrophyIcons[x], "iconTrophy");
                }
                // Row x shows leagueList[x + 1], so the list needs at least one more entry than
                // each UI array is long.
                for (int x = 0; x < leagueIcons.Length; x++)
                {
                    Singleton<SharedManager>.Instance.SetSpriteKey(leagueIcons[x], SingletonManager<LeagueManager>.Instance.leagueList[x + 1].LogoSprite.SpriteKey);
                }
                for (int x = 0; x < leagueNameText.Length; x++)
                {
                    leagueNameText[x].text = SingletonManager<LeagueManager>.Instance.leagueList[x + 1].LeagueName;
                    if (playerLeague == SingletonManager<LeagueManager>.Instance.leagueList[x + 1])
                    {
                        leagueNameText[x].color = Color.yellow;
                    }
                }
                string bonusString = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Bonus") + ": ";
                for (int x = 0; x < leagueBonusText.Length; x++)
                {
                    leagueBonusText[x].text = bonusString + SingletonManager<LeagueManager>.Instance.leagueList[x + 1].MineralReward;
                    if (playerLeague == SingletonManager<LeagueManager>.Instance.leagueList[x + 1])
                    {
                        leagueBonusText[x].color = Color.yellow;
                    }
                }
                for (int x = 0; x < leagueTrophyRangeText.Length; x++)
                {
                    int maxTrophies = SingletonManager<LeagueManager>.Instance.leagueList[x + 1].MaxTrophy;

                    // A cap of 5000 or more shows an open range: Min 3000 with Max 5000 gives
                    // "3000+", while Min 1000 with Max 1999 gives "1000 - 1999".
                    leagueTrophyRangeText[x].text = SingletonManager<LeagueManager>.Instance.leagueList[x + 1].MinTrophy + (maxTrophies >= 5000 ? "+" : " - " + maxTrophies);
                    if (playerLeague == SingletonManager<LeagueManager>.Instance.leagueList[x + 1])
                    {
                        leagueTrophyRangeText[x].color = Color.yellow;
                    }
                }
            }
        }

        public override void ShowMenu()
        {
            // Instances that lost the claim in Awake have empty rows, so they remove themselves
            // instead of opening.
            if (singletonObject == gameObject)
            {
                base.ShowMenu();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
