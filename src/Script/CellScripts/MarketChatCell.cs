/*
 * Displays a market sale message whose ActivityArgument has the form "type:amount", for example
 * "gas:500". UpdateUI hides the time, hides the buy button for the user's own sales and picks the
 * price icon and text. Buying runs through a confirmation dialog and then a chain of callbacks.
 * AutoPayment runs first. PurchaseItem runs only if AutoPayment reports no error. MakeAPayment
 * runs only if the purchase reports no error, and it is followed by a resource panel refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;

namespace PixelStarships {
    public class MarketChatCell : ChatCell {
        [Header("<|| Market Cell UI ||>")]
        public Button marketBuyButton;
        public Text marketBuyButtonText;
        public GameObject marketBuyButtonIcon;
        public GameObject timeTextGameObject;

        public override void UpdateUI() {
            base.UpdateUI();
            this.timeTextGameObject.SetActive(false);
            // A seller cannot buy their own sale, so the whole button container is hidden.
            if (this.messageModel.UserId == SingletonManager<UserManager>.Instance.user.Id) {
                marketBuyButton.transform.parent.gameObject.SetActive(false);
            }

            string activityArgument = this.messageModel.ActivityArgument;
            // First and Last give the type and the amount. With "mineral:250" the type is
            // "mineral" and the amount is "250". Without a colon both are the whole string, so no
            // type matches and the icon and text keep their previous values.
            string[] stringComponents = activityArgument.Split(new char[]
            {
                ':'
            });
            string resourceType = stringComponents.First<string>();
            string resourceArgument = stringComponents.Last<string>();


            if (resourceType == "gas") {
                marketBuyButtonIcon.GetComponent<StableSpriteRenderScript>().SetSpriteKey("iconFuel");
                marketBuyButtonText.text = resourceArgument;
            } else if (resourceType == "mineral") {
                marketBuyButtonIcon.GetComponent<StableSpriteRenderScript>().SetSpriteKey("iconMineral");
                marketBuyButtonText.text = resourceArgument;
            } else if (resourceType == "starbux") {
                marketBuyButtonIcon.GetComponent<StableSpriteRenderScript>().SetSpriteKey("iconCash");
                marketBuyButtonText.text = resourceArgument;
            }
            badgeUserIcon.GetComponent<Image>().preserveAspect = true;
        }

        //Update Chat messes after buy
        public void showSoldMessageWithMessage(Message message) {
            // The base UpdateUI is called directly, which skips this class's override. The icon
            // and price logic is not rerun, and the time text keeps its previous visibility.
            this.marketBuyButton.transform.parent.gameObject.SetActive(false);
            this.messageModel = message;
            base.UpdateUI();
        }

        public void BuyButtonPressed() {
            // ActivityArgument needs a second piece that parses as an int. Otherwise indexing or
            // int.Parse throws before any dialog appears.
            var pieces = this.messageModel.ActivityArgument.Split(new string[] { ":" }, StringSplitOptions.None);
            string currency = pieces[0];

            int currencyValue = int.Parse(pieces[1]);
            // A currency that matches none of the three names stays Unknown and is still passed on
            // to the payment calls.
            CurrencyType currencyType = CurrencyType.Unknown;

            if (currency == "gas") {
                currencyType = CurrencyType.Gas;
            } else if (currency == "mineral") {
                currencyType = CurrencyType.Mineral;
            } else if (currency == "starbux") {
                currencyType = CurrencyType.Starbux;
            }

            // The prompt strips "Selling " from the message. For "Selling 3 Armor" with
            // "mineral:250" the prompt reads "Buy 3 Armor for 250 mineral?".
            MainSceneUIManager.Instance.ShowOptionsPanel2("Are you sure?", string.Format("Buy {0} for {1} {2}?", messageModel.MessageString.Replace("Selling ", string.Empty), currencyValue, currency), delegate (bool okClicked) {
                if (okClicked) {
                    Action<ServerMessage> autoPurchaseCallback = delegate (ServerMessage error) {
                        // A null error, or an error with a null or empty message, counts as
                        // success.
                        if (error == null || error.Message == null || error.Message.Length == 0) {
                            Action<ServerMessage> purchaseCallback = delegate (ServerMessage purchaseError) {

                                Debug.LogWarning("Purchase Success");
                                // The button is disabled and marked Unavailable before
                                // purchaseError is checked, so this also happens when the purchase
                                // fails.
                                marketBuyButton.interactable = false;
                                marketBuyButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Unavailable");
                                marketBuyButtonIcon.SetActive(false);
                                if (purchaseError == null || purchaseError.Message == null || purchaseError.Message.Length == 0) {
                                    SingletonManager<PaymentHelper>.Instance.MakeAPayment(currencyType, currencyValue, delegate (ServerMessage errorMessage) {
                                        // The payment result is ignored and the resource panel is
                                        // refreshed either way.
                                        MainSceneUIManager.Instance.UpdateResourcePanel();
                                    });
                                } else {
                                    MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops") + ":", purchaseError.Message, true);
                                }
                            };

                            SingletonManager<MarketManager>.Instance.PurchaseItem(this.messageModel.SaleId, purchaseCallback);
                        } else
 {
                            Debug.LogWarning("Purchase Failed: " + error.Message);
                            MainSceneUIManager.Instance.ShowPopupPanel(LocalizationManager.Instance.GetLocalizedText("Oops"), error.Message, true);
                        }
                    };

                    SingletonManager<PaymentHelper>.Instance.AutoPayment(currencyType, currencyValue, autoPurchaseCallback);
                }
            }, LocalizationManager.Instance.GetLocalizedText("Buy"), LocalizationManager.Instance.GetLocalizedText("No"));
        }
    }
}
