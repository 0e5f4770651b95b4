/*
 * Lets the player list one inventory item on the market, and only one instance of the panel
 * survives. ShowMenu reads the static itemForSale and sets a starting quantity, currency and
 * price. The slider, the currency buttons and the number keypad then change saleQuantity, saleType
 * and salePrice, and each handler ends by calling UpdateSaleMenu to redraw. ConfirmItemSale asks
 * the player to confirm, sends the listing through MarketManager, and the server reply arrives in
 * ItemSaleComplete.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

namespace PixelStarships
{
    public class SellItemMenuPanel : MenuPanel
    {
        /// <summary>
        /// Claimed by the first instance to run Awake. Any later instance skips base.Awake and
        /// destroys itself when ShowMenu is called on it.
        /// </summary>
        static GameObject singletonObject;
        /// <summary>
        /// Static and read by every handler here, so it must be non-null before UpdateSaleMenu
        /// runs. ShowMenu does nothing while it is null.
        /// </summary>
        static public EquipmentInventoryItem itemForSale;

        public GameObject itemIcon;
        public Text quantityText;
        public Slider quantitySlider;
        public Button mineralPriceButton;
        public Button gasPriceButton;
        public Button starbuxPriceButton;
        public Text salePriceText;

        public Button confirmButton;

        private int saleQuantity;
        private CurrencyType saleType = CurrencyType.Mineral;
        /// <summary>
        /// Total price for the whole saleQuantity, in saleType's units, not a price per item.
        /// </summary>
        private int salePrice;

        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();
            }
        }

        override public void ShowMenu()
        {
            if (singletonObject == gameObject)
            {
                if (itemForSale != null)
                {
                    base.ShowMenu();

                    // Gives 1 when any stock is available and 0 when none is, so the confirm
                    // button starts disabled for an empty stack.
                    saleQuantity = Mathf.Min(1, itemForSale.item.QuantityAvailable);
                    saleType = CurrencyType.Mineral;
                    mineralPriceButton.interactable = false;
                    gasPriceButton.interactable = true;
                    starbuxPriceButton.interactable = true;
                    // The default price is the design's Starbux market price (at least 1),
                    // converted to resource units to match the Mineral default. It prices a single
                    // item.
                    salePrice = SharedManager.Instance.ConvertStarbuxCostToResourceCost(Mathf.Max(1, itemForSale.item.ItemDesign.MarketPrice));

                    quantitySlider.minValue = 0;
                    // The minimum is 0, so the slider can pick no items. UpdateSaleMenu then
                    // disables confirm.
                    quantitySlider.maxValue = itemForSale.item.QuantityAvailable;

                    UpdateSaleMenu();
                }
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void UpdateSaleMenu()
        {
            titleText.text = LocalizationManager.Instance.GetLocalizedText("Sell") + ": " + itemForSale.item.ItemDesign.ItemDesignName;
            SharedManager.Instance.SetImageWithUnitySprite(itemIcon.GetComponent<Image>(), itemForSale.item.ItemDesign.ImageSprite.unitySprite, true, Image.Type.Simple, false);
            quantitySlider.value = saleQuantity;
            quantityText.text = LocalizationManager.Instance.GetLocalizedText("Quantity") + ":" + saleQuantity + "/" + itemForSale.item.QuantityAvailable;
            salePriceText.text = salePrice.ToString();

            confirmButton.interactable = saleQuantity > 0;
        }

        public void UpdateSaleQuantity()
        {
            int maxValue = int.MaxValue;
            // Unit price is taken from the old quantity before the slider is read. For example,
            // 300 for 3 gives 100 each, and moving to 5 gives 500. When the old quantity was 0 or
            // 1, the whole price counts as one unit.
            float multiplier = saleQuantity > 1 ? ((float)salePrice / (float)saleQuantity) : salePrice;
            saleQuantity = (int)quantitySlider.value;
            // Max(1, ...) keeps the price at one unit's worth when the quantity drops to 0, so it
            // can be scaled back up later.
            salePrice = (int)Mathf.Min(maxValue, multiplier * Mathf.Max(1, saleQuantity));

            UpdateSaleMenu();
        }

        public void SetSaleType(int index)
        {
            // Disables the newly chosen currency's button and re-enables the previous one, so the
            // greyed-out button marks the active currency.
            switch ((CurrencyType)index)
            {
                case CurrencyType.Starbux: starbuxPriceButton.interactable = false; break;
                case CurrencyType.Mineral: mineralPriceButton.interactable = false; break;
                case CurrencyType.Gas: gasPriceButton.interactable = false; break;
            }

            switch (saleType)
            {
                case CurrencyType.Starbux: starbuxPriceButton.interactable = true; break;
                case CurrencyType.Mineral: mineralPriceButton.interactable = true; break;
                case CurrencyType.Gas: gasPriceButton.interactable = true; break;
            }

            // Converting to Starbux uses GetStarbuxRequiredToPurchaseResources, and converting
            // from Starbux uses ConvertStarbuxCostToResourceCost. Moving between Mineral and Gas
            // keeps the number as it is.
            if ((CurrencyType)index == CurrencyType.Starbux)
            {
                salePrice = Mathf.Max(0, saleType != CurrencyType.Starbux ? SharedManager.Instance.GetStarbuxRequiredToPurchaseResources(salePrice) : salePrice);
            }
            else
            {
                salePrice = Mathf.Max(0, saleType == CurrencyType.Starbux ? SharedManager.Instance.ConvertStarbuxCostToResourceCost(salePrice) : salePrice);
            }

            // Set only after the conversion, because the conversion reads the old currency.
            saleType = (CurrencyType)index;
            Debug.LogWarning("Set SaleType: " + saleType);
            UpdateSaleMenu();
        }

        public void InputNumber(string numString)
        {
            int maxValue = int.MaxValue;

            // Appends a keypad digit, replacing a lone "0" instead of adding after it. Text up to
            // 9 characters can grow to 10. A value above int.MaxValue fails TryParse and becomes
            // int.MaxValue, for example "9999999999" becomes 2147483647, which UpdateSaleMenu then
            // shows.
            if (salePriceText.text.Length < maxValue.ToString().Length)
            {
                salePriceText.text = (salePriceText.text != "0" ? salePriceText.text : string.Empty) + numString;
                int output;
                bool success = int.TryParse(salePriceText.text, out output);

                salePrice = success ? output : maxValue;
            }
            else
            {
                salePrice = maxValue;
            }

            UpdateSaleMenu();
        }

        public void DeleteLastInput()
        {
            // Drops the last digit and parses the rest. With one digit left the price becomes 0,
            // and UpdateSaleMenu displays "0".
            if (salePriceText.text.Length > 1)
            {
                salePriceText.text = salePriceText.text.Remove(salePriceText.text.Length - 1);
                salePrice = int.Parse(salePriceText.text);
            }
            else
            {
                salePrice = 0;
            }

            UpdateSaleMenu();
        }

        public void ConfirmItemSale()
        {
            // Runs only if the player accepts the options panel. The wait panel stays up until
            // ItemSaleComplete closes it.
            Action yesCallback = () =>
            {
                uiManager.ShowWaitPanel(LocalizationManager.Instance.GetLocalizedText("Please wait..."));

                Action<ServerMessage> callback = (error) =>
                {
                    ItemSaleComplete(error);
                };

                MarketManager.Instance.SellItem(itemForSale.item.ItemId, saleQuantity, saleType, salePrice, callback);
            };

            // Starbux is the fallback name and covers the Starbux case. The chosen name is passed
            // through localization as a key.
            string currencyTypeName = "Starbux";
            Debug.LogWarning("Confirm SaleType: " + saleType);

            switch (saleType)
            {
                case CurrencyType.Mineral: currencyTypeName = "Minerals"; break;
                case CurrencyType.Gas: currencyTypeName = "Gas"; break;
            }

            uiManager.ShowOptionsPanel(LocalizationManager.Instance.GetLocalizedText("Market"), string.Format(LocalizationManager.Instance.GetLocalizedText("Sell {0} {1} for {2} {3}?"), saleQuantity, itemForSale.item.ItemDesign.ItemDesignName, salePrice, LocalizationManager.Instance.GetLocalizedText(currencyTypeName)), yesCallback, 0f);
        }

        public void ItemSaleComplete(ServerMessage error)
        {
            // Closed on both outcomes. On success the menu closes and then shows the confirmation
            // popup. On error the menu stays open and shows the server's message.
            uiManager.CloseWaitPanel();

            if (error == null)
            {
                Action OKCallback = () =>
                {
                    uiManager.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Market"), LocalizationManager.Instance.GetLocalizedText("Item added to the marketplace!"), false, null, null);
                };


                CloseMenu(OKCallback, true);
            }
            else
            {
                uiManager.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
            }
        }
    }
}
