/*
 * Runs one eject dialog at a time: the first instance to wake keeps itself in a static field, and
 * others destroy themselves on opening. Callers set selectedEquipmentItem before OpenMenu.
 * ConfirmEjection sends the delete request, and EjectionComplete then either lowers the local
 * quantity and closes, or shows the server's error.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    /// <summary>
    /// Dialog that asks how many of an inventory item to eject, and throws them away (ItemManager.DeleteItem).
    /// </summary>
    public class EjectionMenuPanel : DialogPanel
    {
        private static GameObject singletonObject;
        /// <summary>
        /// Static and shared, so it must be set before each OpenMenu; every method here reads it.
        /// </summary>
        public static EquipmentInventoryItem selectedEquipmentItem;

        public GameObject itemIcon;
        public Text quantityText;
        public Slider quantitySlider;
        public Button confirmButton;

        private int ejectQuantity;

        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        public override void OpenMenu()
        {
            if (singletonObject == gameObject)
            {
                base.OpenMenu();

                Item item = selectedEquipmentItem.item;
                titleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Eject") + ": " + item.ItemDesign.ItemDesignName;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(itemIcon.GetComponent<Image>(), item.ItemDesign.ImageSprite, true, Image.Type.Simple, false);

                // Starts at one item, or at QuantityAvailable when that is below one: 5 available
                // gives 1, and 0 available gives 0 with a disabled confirm button.
                ejectQuantity = Mathf.Min(1, item.QuantityAvailable);
                quantitySlider.minValue = 0;
                quantitySlider.maxValue = item.QuantityAvailable;
                UpdateEjectionMenu();
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void UpdateEjectionMenu()
        {
            quantitySlider.value = ejectQuantity;
            quantityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Quantity") + ":" + ejectQuantity + "/" + selectedEquipmentItem.item.QuantityAvailable;
            confirmButton.interactable = ejectQuantity > 0;
        }

        public void ConfirmEjection()
        {
            // The wait panel stays up until EjectionComplete closes it, on success and on failure
            // alike.
            uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
            Action<ServerMessage> callback = (error) => EjectionComplete(error);
            SingletonManager<ItemManager>.Instance.DeleteItem(selectedEquipmentItem.item.ItemId, ejectQuantity, callback);
        }

        public void EjectionComplete(ServerMessage error)
        {
            uiManager.CloseWaitPanel();

            if (error == null)
            {
                // Subtracts locally so the inventory row refreshes without a reload: Quantity 5
                // with 1 ejected leaves 4.
                selectedEquipmentItem.item.Quantity -= ejectQuantity;
                uiManager.RefreshEquipmentInInventory(selectedEquipmentItem);
                CloseMenu();
            }
            else
            {
                // On failure the dialog stays open with its quantity unchanged.
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }
    }
}
