/*
 * Sets up the tournament menu so that only one copy of it is live at a time. The first instance to
 * wake stores its GameObject in a static slot. It then runs the base setup, assigns sprite keys to
 * the prize and rank icons for both the captain and alliance columns, and fills the localized
 * title and description texts. Any later instance skips all of that, including the base Awake. It
 * destroys itself when ShowMenu is called instead of showing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class TournamentMenuPanel :
        MenuPanel
    {
        // singleton GameObject
        private static GameObject singletonObject;
        public Text topCaptainsTitleText;
        public GameObject topCaptainsRank1Icon;
        public GameObject topCaptainsRank1PrizeIcon;
        public GameObject topCaptainsRank2Icon;
        public GameObject topCaptainsRank2PrizeIcon;    
        public GameObject topCaptainsRank3Icon;
        public GameObject topCaptainsRank3PrizeIcon;
        public GameObject topCaptainsConsolationPrizeIcon;
        public Text topCaptainsDescriptionText;
        public Text topAlliancesTitleText;
        public GameObject topAlliancesRank1Icon;
        public GameObject topAlliancesRank1PrizeIcon;
        public GameObject topAlliancesRank2Icon;
        public GameObject topAlliancesRank2PrizeIcon;
        public GameObject topAlliancesRank3Icon;
        public GameObject topAlliancesRank3PrizeIcon;
        public GameObject topAlliancesConsolationPrizeIcon;
        public Text topAlliancesDescriptionText;

        

        /// <summary>
        /// Only a duplicate created while the first panel still exists falls through with nothing
        /// initialised; ShowMenu then removes it.
        /// </summary>
        protected override void Awake()
        {
            // Unity's overloaded == treats a destroyed GameObject as null, so once the claimed
            // panel is destroyed the next instance to wake can take the slot.
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();

                // Prize sprites rise with rank in both columns: consolation uses suffix _1, third
                // _2, second _3 and first _5.
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsConsolationPrizeIcon, "inAppPurchaseStarBux_1");
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank3PrizeIcon, "inAppPurchaseStarBux_2");
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank2PrizeIcon, "inAppPurchaseStarBux_3");
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank1PrizeIcon, "inAppPurchaseStarBux_5");

                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesConsolationPrizeIcon, "inAppPurchaseStarBux_1");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank3PrizeIcon, "inAppPurchaseStarBux_2");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank2PrizeIcon, "inAppPurchaseStarBux_3");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank1PrizeIcon, "inAppPurchaseStarBux_5");

                // All six rank badges share one sprite key, so any rank number must come from
                // other UI on top of it.
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank1Icon, "Numbers block");
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank2Icon, "Numbers block");
                Singleton<SharedManager>.Instance.SetSpriteKey(topCaptainsRank3Icon, "Numbers block");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank1Icon, "Numbers block");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank2Icon, "Numbers block");
                Singleton<SharedManager>.Instance.SetSpriteKey(topAlliancesRank3Icon, "Numbers block");

                // titleText is not declared in this class and comes from the MenuPanel base, so it
                // only exists once base.Awake has run above.
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Tournament");
                topCaptainsDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Top players at end of tournament receive starbux + a special prize. Trophy will be capped at end of Month.");
                topAlliancesDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Members of top 25 alliances shared in a pool of Starbux!");

            }
        }

        // Override
        public override void ShowMenu()
        {
            // The check is by object identity against the static slot, so a duplicate that skipped
            // setup never reaches base.ShowMenu.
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
