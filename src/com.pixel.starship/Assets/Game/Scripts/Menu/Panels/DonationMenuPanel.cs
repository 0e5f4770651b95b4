using UnityEngine;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    /// <summary>
    /// Menu that donates a chosen quantity of an inventory item to the player's alliance.
    /// </summary>
    public class DonationMenuPanel : MenuPanel
    {
        static GameObject singletonObject;
        public static EquipmentInventoryItem selectedEquipmentItem;

        public GameObject itemIcon;
        public Text quantityText;
        public Slider quantitySlider;
        public Button confirmButton;

        private int donationQuantity;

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
                if (selectedEquipmentItem != null)
                {
                    base.ShowMenu();

                    donationQuantity = Mathf.Min(1, selectedEquipmentItem.item.QuantityAvailable);
                    quantitySlider.minValue = 0;
                    quantitySlider.maxValue = selectedEquipmentItem.item.QuantityAvailable;

                    UpdateDonationMenu();
                }
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void UpdateDonationMenu()
        {
            Item item = selectedEquipmentItem.item;
            titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Donate") + ": " + item.ItemDesign.ItemDesignName;
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(itemIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
            quantitySlider.value = donationQuantity;
            quantityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Quantity") + ":" + donationQuantity + "/" + item.QuantityAvailable;

            confirmButton.interactable = donationQuantity > 0;
        }

        public void UpdateDonationQuantity()
        {
            donationQuantity = (int)quantitySlider.value;
            UpdateDonationMenu();
        }

        public void ConfirmDonation()
        {
            uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
            Action<ServerMessage> callback = (error) => DonationComplete(error);
            SingletonManager<AllianceManager>.Instance.DonateItemsToAlliance(selectedEquipmentItem.item.ItemId, donationQuantity, callback);
        }

        public void DonationComplete(ServerMessage error)
        {
            uiManager.CloseWaitPanel();

            if (error == null)
            {
                selectedEquipmentItem.item.Quantity -= donationQuantity;
                uiManager.RefreshEquipmentInInventory(selectedEquipmentItem);

                Action OKCallback = () =>
                {
                    uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Items donated to your alliance!"), false, null, null);
                };
                CloseMenu(OKCallback, true);
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }
    }
}
