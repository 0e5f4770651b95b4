/*
 * Shows the item in selectedEquipmentItem for donation, with a chosen quantity. Only the first
 * instance to wake becomes the panel: Awake stores it in singletonObject, and ShowMenu destroys
 * any other instance. selectedEquipmentItem must be set before ShowMenu, or nothing is shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    /// <summary>
    /// Menu that shows an inventory item chosen for donation to the player's alliance, with its quantity.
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
            // A later copy skips base.Awake, so the base setup never runs for it.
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

                    // Starts at 1, or 0 when none is available: 5 available gives 1, and 0
                    // available gives 0, which then disables confirmButton.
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
            // Needs selectedEquipmentItem to be set; ShowMenu calls this only after checking it.
            Item item = selectedEquipmentItem.item;
            titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Donate") + ": " + item.ItemDesign.ItemDesignName;
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(itemIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);
            quantitySlider.value = donationQuantity;
            quantityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Quantity") + ":" + donationQuantity + "/" + item.QuantityAvailable;

            // In the code shown, donationQuantity is set only in ShowMenu, so this is false only
            // when no item is available.
            confirmButton.interactable = donationQuantity > 0;
        }
    }
}
