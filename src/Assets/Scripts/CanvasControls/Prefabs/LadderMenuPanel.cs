using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// The ladder: the top alliances by ranking (AllianceManager.topAlliances); an alliance can be browsed from it.
    /// </summary>
    public class LadderMenuPanel : MenuPanel
    {
        static GameObject singletonObject;

        public GameObject topAlliancesList;
        public GameObject topAllianceItemPrefab;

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

                Singleton<SharedManager>.Instance.DestroyAllChildObjects(topAlliancesList.transform);
                int index = 1;
                foreach (Alliance alliance in SingletonManager<AllianceManager>.Instance.topAlliances.ToArray())
                {
                    GameObject itemObject = Instantiate(topAllianceItemPrefab, topAlliancesList.transform);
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
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public static void BrowseAllianceClicked(Alliance alliance)
        {
            AllianceMenuPanel.alliance = alliance;
            if (singletonObject != null)
            {
                singletonObject.GetComponent<LadderMenuPanel>().CloseMenu(() => uiManager.OpenMenuPanel("AllianceMenuPanel"), false);
            }
        }
    }
}
