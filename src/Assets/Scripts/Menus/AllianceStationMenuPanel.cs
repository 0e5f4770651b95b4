/*
 * Offers the player the purchase of an alliance station under a name they type in. OpenMenu loads
 * the station's ship design into a field that every later step reads, so it must run before
 * BuyStation. BuyStation checks the name and the player's resources. If resources are short, it
 * offers a Starbux conversion whose callback leads into ConfirmBuyStation; otherwise it calls
 * ConfirmBuyStation directly. ConfirmBuyStation sends the purchase, and StationPurchased reports
 * the server's answer.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace PixelStarships
{
    public  class AllianceStationMenuPanel : DialogPanel
    {
        public InputField nameTextField;
        public Text mineralCostText;
        public Text gasCostText;

        /// <summary>
        /// Set only in OpenMenu; it stays null until the menu has been opened.
        /// </summary>
        private ShipDesign starbaseShipDesign;

        public override void OpenMenu()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            starbaseShipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById(77);
            mineralCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(starbaseShipDesign.MineralCost);
            gasCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(starbaseShipDesign.MineralCost);
        }

        public void BuyStation()
        {
            LocalizationManager localizationManager = SingletonManager<LocalizationManager>.Instance;
            var mineralCost = starbaseShipDesign.MineralCost;
            // An empty name stops the purchase with a popup before any resource check.
            if (nameTextField.text == string.Empty)
            {
                uiManager.ShowPopupPanel(localizationManager.GetLocalizedText("Alliance Station"), localizationManager.GetLocalizedText("Please input a name for this station."), true);
            }
            else
            {
                int playerMineral = SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals;
                int playerGas = SingletonManager<ShipManager>.Instance.playerShip.TotalGas;
                // Either total falling below the design's mineral cost leads to the conversion
                // offer.
                if (playerMineral < mineralCost || playerGas < mineralCost)
                {
                    // For example, with a cost of 1000, 600 minerals and 1200 gas:
                    // leftoverMinerals is 400, leftoverGas is Max(0, -200) = 0, and Starbux is
                    // priced for 400.
                    int leftoverMinerals = Mathf.Max(0, mineralCost - playerMineral);
                    int leftoverGas = Mathf.Max(0, mineralCost - playerGas);
                    int starbuxCost = Singleton<SharedManager>.Instance.GetStarbuxRequiredToPurchaseResources(leftoverMinerals + leftoverGas);

                    // Receives the conversion result; a null message means success and goes on to
                    // the purchase.
                    Action<ServerMessage> successAction = (ServerMessage error) =>
                    {
                        ConfirmBuyStation(error);
                    };

                    string popupMessage = string.Format(localizationManager.GetLocalizedText("Acquire {0} {1} and {2} {3} using {4} {5}?"), leftoverMinerals, localizationManager.GetLocalizedText("Minerals"), leftoverGas, localizationManager.GetLocalizedText("Gas"), starbuxCost, localizationManager.GetLocalizedText("Starbux"));
                    // The conversion runs only if the player picks the offered option.
                    uiManager.ShowOptionsPanel(localizationManager.GetLocalizedText("Not enough resources"), popupMessage, () => uiManager.ConvertStarbuxToResources(gameManager.playerShipEntity.ship.MineralItem, leftoverMinerals, gameManager.playerShipEntity.ship.GasItem, leftoverGas, starbuxCost, successAction));

                }
                else
                {
                    // Null is passed as "no error", so the purchase starts at once.
                    ConfirmBuyStation(null);

                }

            }
        }

        public void ConfirmBuyStation(ServerMessage error)
        {
            if (error == null)
            {
                uiManager.ShowWaitPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Please wait..."));
                // The server reply comes back asynchronously through StationPurchased.
                SingletonManager<AllianceManager>.Instance.PurchaseAllianceStation(starbaseShipDesign.ShipDesignId, nameTextField.text, CurrencyType.Mineral, (ServerMessage error2) => StationPurchased(error2));
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true);
            }
        }

        public void StationPurchased(ServerMessage error)
        {
            // Closes the wait panel that ConfirmBuyStation opened, whatever the outcome.
            uiManager.CloseWaitPanel();
            if (error == null)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance Station"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have successfully purchased a station for your Alliance!"), false);
                // Refreshes the resource panel so it reflects the spent resources.
                uiManager.UpdateResourcePanel();
                CloseMenu();
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true);

            }
        }

        public override void DestroyMenu()
        {
            Destroy(gameObject);
        }
    }

}
