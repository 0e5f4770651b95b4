/*
 * Shows the Starbux balance, the pack buttons and a subscription button, and applies purchases. On
 * the first instance only, Awake styles the buttons and labels them from three parallel static
 * tables. Update re-checks the user's VIP expiry every frame to set the subscription button's
 * state. Purchases reach the balance in two ways: PurchaseBankItem indexes the tables directly,
 * while the static PurchaseCompleted deposits through PaymentHelper and refreshes the instance
 * held in singletonObject.
 */
using PixelStarships;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Purchasing;

namespace PixelStarships
{
    public class BankMenuPanel : MenuPanel
    {
        /// <summary>
        /// The three tables are parallel, so index i names, sizes and prices the same pack. For
        /// example, index 2 is "Stash of Starbux", 2500 and "$30.99".
        /// </summary>
        public readonly static string[] starbuxPackNames = { "Clip of Starbux", "Roll of Starbux", "Stash of Starbux", "Case of Starbux", "Vault of Starbux" };
        public readonly static int[] starbuxPackAmounts = { 500, 1200, 2500, 6500, 14000 };
        public readonly static string[] starbuxPackCosts = { "$7.99", "$14.99", "$30.99", "$79.99", "$159.99" };

        /// <summary>
        /// Shared by all instances. The first Awake sets it, and both ShowMenu and the static
        /// PurchaseCompleted read it to reach the live panel.
        /// </summary>
        private static GameObject singletonObject = null;

        public GameObject bankMenuBalancePanel;
        public GameObject bankMenuBalanceIcon;
        public Text bankMenuBalanceText;
        public GameObject[] bankMenuPurchaseButton;
        public GameObject[] bankMenuPurchaseAmountIcon;
        public GameObject[] bankMenuPurchaseIcon;
        public Text[] bankMenuPurchaseTitleText;
        public Text[] bankMenuPurchaseAmountText;
        public Text[] bankMenuPurchaseCostText;
        public GameObject bankMenuSubscriptionButton;
        public GameObject bankMenuSubscriptionCrossoutLine;
        public Text bankMenuSubscriptionDescriptionText;
        public Text bankMenuSubscriptionCostText;

        /// <summary>
        /// Cached from UserManager in Awake; Update, UpdateBankMenu and PurchaseBankItem all read
        /// it.
        /// </summary>
        private User user;

        protected override void Awake()
        {
            if (singletonObject == null)
            {
                singletonObject = this.gameObject;
                base.Awake();

                for (int i = 0; i < bankMenuPurchaseAmountIcon.Length; i++)
                {
                    Singleton<SharedManager>.Instance.SetSpriteKey(bankMenuPurchaseAmountIcon[i], "iconCash");
                }

                Sprite buttonEnabledSprite, buttonDisabledSprite;
                buttonEnabledSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonActive");
                buttonDisabledSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonDisabled");

                for (int i = 0; i < bankMenuPurchaseButton.Length; i++)
                {
                    Singleton<SharedManager>.Instance.SetImageSpriteStates(bankMenuPurchaseButton[i].GetComponent<Button>(), buttonEnabledSprite, buttonDisabledSprite);
                }

                var buttonDefaultSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButton");

                // The title texts, amount texts and pack names are indexed with the button index.
                // Those arrays therefore need at least as many entries as there are buttons, and
                // the static tables hold five.
                for (int i = 0; i < bankMenuPurchaseButton.Length; i++)
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(bankMenuPurchaseButton[i], buttonDefaultSprite, false, Image.Type.Sliced, false);

                    bankMenuPurchaseTitleText[i].text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(starbuxPackNames[i]);
                    bankMenuPurchaseAmountText[i].text = starbuxPackAmounts[i].ToString();
                }

                user = SingletonManager<UserManager>.Instance.user;
            }
        }

        void Update()
        {
            // The button has three states: expiry already passed, expiry more than 365000 days
            // ahead (about a thousand years), or anything in between. For example, an expiry 30
            // days ahead falls to the last branch, which shows a gray, non-clickable "Subscribed"
            // button with the cross-out line.
            if (user.VipExpiryDate < Singleton<SharedManager>.Instance.CurrentTime())
            {
                bankMenuSubscriptionButton.transform.SetAsFirstSibling();
                bankMenuSubscriptionButton.GetComponent<Button>().interactable = true;
                bankMenuSubscriptionButton.GetComponent<Image>().raycastTarget = true;
                bankMenuSubscriptionDescriptionText.text = string.Empty;
                bankMenuSubscriptionDescriptionText.color = Color.white;
                bankMenuSubscriptionCrossoutLine.SetActive(false);
            }
            else if ((user.VipExpiryDate - Singleton<SharedManager>.Instance.CurrentTime()).TotalDays > 365000)
            {
                bankMenuSubscriptionButton.transform.SetAsFirstSibling();
                bankMenuSubscriptionButton.GetComponent<Button>().interactable = true;
                bankMenuSubscriptionButton.GetComponent<Image>().raycastTarget = true;
                bankMenuSubscriptionDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("FREE TRIAL AVAILABLE");
                bankMenuSubscriptionDescriptionText.color = Color.white;
                bankMenuSubscriptionCrossoutLine.SetActive(false);
            }
            else
            {
                // The button moves to the end of its sibling order and stops receiving raycasts.
                bankMenuSubscriptionButton.transform.SetAsLastSibling();
                bankMenuSubscriptionButton.GetComponent<Button>().interactable = false;
                bankMenuSubscriptionButton.GetComponent<Image>().raycastTarget = false;
                bankMenuSubscriptionDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Subscribed");
                bankMenuSubscriptionDescriptionText.color = Color.gray;
                bankMenuSubscriptionCrossoutLine.SetActive(true);
            }
        }

        public override void ShowMenu()
        {
            if (singletonObject == this.gameObject)
            {
                // The balance is written before the base class shows the menu.
                UpdateBankMenu();
                base.ShowMenu();
            }
            else
            {
                Destroy(this.gameObject);
            }
        }

        public void UpdateBankMenu()
        {
            bankMenuBalanceText.text = user.Credits.ToString();
        }

        /// <summary>
        /// num must be 0 to 4. For example, num 1 adds 1200 to user.Credits and names "Roll of
        /// Starbux" in the popup, while any value outside that range throws an index exception.
        /// </summary>
        public void PurchaseBankItem(int num)
        {
            user.Credits += starbuxPackAmounts[num];
            uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Successful"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have purchased a {0} and added {1} {2} to your account!"), starbuxPackNames[num], starbuxPackAmounts[num], SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")));
            UpdateBankMenu();
            uiManager.UpdateResourcePanel();
        }

        public static void PurchaseCompleted(Product product)
        {
            // If no panel instance is registered, nothing happens: no sound, no deposit and no
            // popup.
            if (singletonObject != null)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("starbux.wav");
                int starbuxAmount = SingletonManager<PaymentHelper>.Instance.GetStarbuxAmountForStoreProduct(product);

                SingletonManager<PaymentHelper>.Instance.MakeADeposit(CurrencyType.Starbux, starbuxAmount);


                // Subscription products use a message without {0}, so string.Format ignores the
                // amount passed for them.
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Successful"),
                  string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText((product.definition.type != ProductType.Subscription) ? "{0} Starbux have been added to your account" : "You have successfully subscribed to Monthly Membership!"), starbuxAmount));
            

                // Because this method is static, it reaches the live panel through singletonObject
                // to refresh its balance text.
                singletonObject.GetComponent<BankMenuPanel>().UpdateBankMenu();
                uiManager.UpdateResourcePanel();
            }
        }

        public void PurchaseError(Product product, PurchaseFailureReason failReason)
        {
        }

        public void PurchaseButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
        }
    }
}
