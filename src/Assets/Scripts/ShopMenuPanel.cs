using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// The shop (the resource menu's RECRUIT button): a button for each room design the ship can buy, which hands the
    /// design to the scene to be placed on the ship, and a button that recruits a standard crew member.
    /// </summary>
    public class ShopMenuPanel : MenuPanel
    {
        public GameObject shopMenuRoomList;
        public GameObject shopMenuRoomButtonPrefab;

        private List<RoomDesign> roomDesigns = new List<RoomDesign>();

        public override void OpenMenu()
        {
            base.OpenMenu();

            RoomManager roomManager = SingletonManager<RoomManager>.Instance;
            Ship ship = SingletonManager<ShipManager>.Instance.playerShip;
            roomDesigns.Clear();
            foreach (RoomDesign roomDesign in roomManager.roomDesignStack.ToArray())
            {
                if (roomManager.GetNumberOfRoomsAvailableToPurchase(roomDesign, ship) > 0)
                    roomDesigns.Add(roomDesign);
            }
            roomDesigns.Sort((a, b) => a.RoomDesignId.CompareTo(b.RoomDesignId));

            Singleton<SharedManager>.Instance.DestroyAllChildObjects(shopMenuRoomList.transform);
            for (int i = 0; i < roomDesigns.Count; i++)
            {
                int index = i;
                GameObject button = Instantiate(shopMenuRoomButtonPrefab, shopMenuRoomList.transform);
                button.transform.localScale = Vector3.one;
                button.GetComponentInChildren<Text>().text = roomDesigns[i].RoomName + " " + roomDesigns[i].MineralCost;
                button.GetComponent<Button>().onClick.AddListener(() => BuyRoom(index));
            }
        }

        /// <summary>The room design's button: the scene places the new room (dragged onto free cells, it is built there).</summary>
        public void BuyRoom(int index)
        {
            uiManager.BuyRoom(roomDesigns[index]);
            CloseMenu();
        }

        public void RecruitCrew()
        {
            SingletonManager<CharacterManager>.Instance.PurchaseStandardCharacter((character, url, message, success) =>
            {
                if (success)
                {
                    uiManager.CrewDownloaded(character);
                }
                else
                {
                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, true);
                }
            });
        }
    }
}
