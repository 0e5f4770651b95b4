/*
 * Keeps a single live instance of the ladder panel: the first one to wake stores itself in a
 * static field and runs the base setup, and any other instance destroys itself when asked to show.
 * Each ShowMenu rebuilds both lists from a snapshot of the managers' data, numbering rows from 1
 * in list order. BrowseAllianceClicked hands the chosen alliance to AllianceMenuPanel through its
 * static field, then closes the ladder and opens that panel.
 */
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// The ladder: the top alliances by ranking (AllianceManager.topAlliances), an alliance can be browsed from it; and the
    /// top captains (UserManager.topUsers), whose ships can be inspected from it.
    /// </summary>
    public class LadderMenuPanel : MenuPanel
    {
        /// <summary>
        /// Only this class sets it. After the held object is destroyed, Unity's overloaded ==
        /// reports it as null, so a new instance can take its place.
        /// </summary>
        static GameObject singletonObject;

        public GameObject topAlliancesList;
        public GameObject topAllianceItemPrefab;
        public GameObject topCaptainsList;
        public GameObject topCaptainItemPrefab;

        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        public override void ShowMenu()
        {
            if (singletonObject == gameObject)
            {
                base.ShowMenu();

                // Old rows are destroyed before new ones are added, so reopening the panel does
                // not duplicate entries.
                Singleton<SharedManager>.Instance.DestroyAllChildObjects(topAlliancesList.transform);
                int index = 1;
                foreach (Alliance alliance in SingletonManager<AllianceManager>.Instance.topAlliances.ToArray())
                {
                    GameObject itemObject = Instantiate(topAllianceItemPrefab, topAlliancesList.transform);
                    // Each row is forced to unit scale at the list's origin, whatever transform
                    // the prefab carries.
                    itemObject.transform.localScale = Vector3.one;
                    itemObject.transform.localPosition = Vector3.zero;
                    TopAlliancesMenuItem item = itemObject.GetComponent<TopAlliancesMenuItem>();
                    item.alliance = alliance;
                    item.indexText.text = index.ToString();
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(item.allianceIcon.GetComponent<UnityEngine.UI.Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(alliance.AllianceSpriteId));
                    item.allianceNameText.text = alliance.AllianceName;
                    item.trophyAmountText.text = alliance.Trophy.ToString();
                    item.membersAmountText.text = alliance.NumberOfMembers.ToString();
                    index++;
                }

                Singleton<SharedManager>.Instance.DestroyAllChildObjects(topCaptainsList.transform);
                index = 1;
                foreach (User user in SingletonManager<UserManager>.Instance.topUsers.ToArray())
                {
                    GameObject itemObject = Instantiate(topCaptainItemPrefab, topCaptainsList.transform);
                    itemObject.transform.localScale = Vector3.one;
                    itemObject.transform.localPosition = Vector3.zero;
                    TopCaptainsMenuItem item = itemObject.GetComponent<TopCaptainsMenuItem>();
                    item.user = user;
                    item.indexText.text = index.ToString();
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(item.playerIcon.GetComponent<UnityEngine.UI.Image>(), user.IconSprite);
                    item.playerNameText.text = user.Name;
                    // AllianceId 0 means no alliance: the alliance panel is hidden, and its icon
                    // and name are left untouched.
                    item.alliancePanel.SetActive(user.AllianceId != 0);
                    if (user.AllianceId != 0)
                    {
                        Singleton<SharedManager>.Instance.SetImageWithUnitySprite(item.allianceIcon.GetComponent<UnityEngine.UI.Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteById(user.AllianceSpriteId));
                        item.allianceNameText.text = user.AllianceName;
                    }
                    item.trophyText.text = user.Trophy.ToString();
                    index++;
                }
            }
            else
            {
                // A second instance removes itself rather than showing.
                Destroy(gameObject);
            }
        }

        public static void BrowseAllianceClicked(Alliance alliance)
        {
            AllianceMenuPanel.alliance = alliance;
            if (singletonObject != null)
            {
                // The alliance panel opens only after the ladder's close finishes, through the
                // callback. With no live ladder, the alliance is stored but nothing opens.
                singletonObject.GetComponent<LadderMenuPanel>().CloseMenu(() => uiManager.OpenMenuPanel("AllianceMenuPanel"), false);
            }
        }
    }
}
