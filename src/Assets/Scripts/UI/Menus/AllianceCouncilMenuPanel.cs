/*
 * Runs the alliance council dialog, which has a main page offering create or join, a create page
 * that takes a name and a badge, and a badge picker page. The first instance to wake claims the
 * static slot, styles and localizes its widgets, and builds one badge button per configured sprite
 * id; any later instance skips that setup and destroys itself when opened. Creating an alliance
 * checks the name and badge, then either sends the request at once or, if the ship lacks minerals,
 * offers a starbux conversion whose callback starts creation. The server reply arrives in
 * AllianceCreated, which either deducts the recorded cost and closes the menu, or re-enables the
 * confirm button.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
namespace PixelStarships
{
    public class AllianceCouncilMenuPanel : DialogPanel
    {

        /// <summary>
        /// GameObject of the first instance to run Awake. The static SetNewBadge reaches the live
        /// panel through it, and OpenMenu destroys any instance that is not this one.
        /// </summary>
        private static GameObject singletonObject;
        public GameObject allianceCouncilMenuMainPanel;
        public GameObject allianceCouncilMenuCreatePanel;
        public GameObject allianceCouncilMenuBadgesPanel;

        public GameObject allianceCouncilMainPanelCreateButton;
        public GameObject allianceCouncilMainPanelJoinButton;
        public Text allianceCouncilMainPanelDescriptionText;
        public Text allianceCouncilMainPanelCreateButtonText;
        public Text allianceCouncilMainPanelJoinButtonText;
        public Text allianceCouncilMainPanelCancelButtonText;

        public Text allianceCouncilCreatePanelTitleText;
        public Text allianceCouncilCreatePanelBadgeText;
        public GameObject allianceCouncilCreatePanelBadgeButton;
        public GameObject allianceCouncilCreatePanelBadgeIcon;
        public GameObject allianceCouncilCreatePanelNameTextField;
        public Text allianceCouncilCreatePanelNamePlaceholderText;
        public Text allianceCouncilCreatePanelNameErrorText;
        public Text allianceCouncilCreatePanelCancelText;
        public GameObject allianceCouncilCreatePanelConfirmButton;
        public GameObject allianceCouncilCreatePanelCostIcon;
        public Text allianceCouncilCreatePanelCostText;

        public GameObject allianceCouncilBadgesList;
        public Text allianceCouncilBadgesPanelBackText;
        public GameObject badgePrefab;

        /// <summary>
        /// Set in OpenMenu to the first room on the player's ship whose design type is Council.
        /// AllianceCreated refreshes its notifications after a successful creation.
        /// </summary>
        private RoomEntity allianceRoomEntity;

        /// <summary>
        /// Mineral price of founding an alliance. Awake shows it on the create page, and
        /// ConfirmAllianceCreation compares it with the ship's minerals.
        /// </summary>
        private const int allianceCreationCost = 100000;
        /// <summary>
        /// Stays null until SetNewBadge stores a pick, and ConfirmAllianceCreation refuses to
        /// proceed while it is null.
        /// </summary>
        protected Sprite selectedBadgeSprite;
        /// <summary>
        /// Minerals to subtract locally once the server confirms creation. CreateAlliance records
        /// it here because the server callback does not carry it. Example: with 150000 minerals it
        /// becomes 100000.
        /// </summary>
        private int createCost = 0;
        protected override void Awake()
        {
            // Duplicate instances skip all setup, including base.Awake.
            if (singletonObject == null)
            {
                singletonObject = gameObject;
                base.Awake();

                Singleton<SharedManager>.Instance.SetSpriteKey(gameObject, "alertWindow", true, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilMainPanelCreateButton, "OpponentButton", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilMainPanelJoinButton, "OpponentButton", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilCreatePanelBadgeButton, "OpponentButton", false, Image.Type.Sliced, false);
                Sprite activeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonActive");
                Sprite disabledSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonDisabled");
                Singleton<SharedManager>.Instance.SetImageSpriteStates(allianceCouncilMainPanelCreateButton.GetComponent<Button>(), activeSprite, disabledSprite);
                Singleton<SharedManager>.Instance.SetImageSpriteStates(allianceCouncilMainPanelJoinButton.GetComponent<Button>(), activeSprite, disabledSprite);
                Singleton<SharedManager>.Instance.SetImageSpriteStates(allianceCouncilCreatePanelBadgeButton.GetComponent<Button>(), activeSprite, disabledSprite);

                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilCreatePanelCostIcon, "iconMineral", true, Image.Type.Simple, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilCreatePanelConfirmButton, "buttonGreen", false, Image.Type.Sliced, false);
                Singleton<SharedManager>.Instance.SetSpriteKey(allianceCouncilCreatePanelNameTextField, "OptionLoginBox", false, Image.Type.Sliced, false);

                // The create page starts with a placeholder icon, but selectedBadgeSprite stays
                // null, so the placeholder alone does not pass the badge check.
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(allianceCouncilCreatePanelBadgeIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("NoneAllianceIcon"), true, Image.Type.Simple, false);

                // Each label's current text serves as the localization key and is replaced by the
                // translated result.
                allianceCouncilMainPanelDescriptionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilMainPanelDescriptionText.text);
                allianceCouncilMainPanelCreateButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilMainPanelCreateButtonText.text);
                allianceCouncilMainPanelJoinButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilMainPanelJoinButtonText.text);
                allianceCouncilMainPanelCancelButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilMainPanelCancelButtonText.text);

                allianceCouncilCreatePanelTitleText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilCreatePanelTitleText.text);
                // The badge label is built from a fixed key plus a colon instead of from its own
                // current text.
                allianceCouncilCreatePanelBadgeText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Badge") + ":";
                allianceCouncilCreatePanelNamePlaceholderText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilCreatePanelNamePlaceholderText.text);
                allianceCouncilCreatePanelCancelText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilCreatePanelCancelText.text);
                allianceCouncilCreatePanelCostText.text = Singleton<SharedManager>.Instance.ConvertNumToString(allianceCreationCost);

                allianceCouncilBadgesPanelBackText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(allianceCouncilBadgesPanelBackText.text);

                // Builds one badge button under the list for each sprite id in the settings. Each
                // button's scale and position are reset after Instantiate, and its BadgeItem keeps
                // the sprite it shows.
                var badgesSprites = SingletonManager<SystemManager>.Instance.settings.AllianceBadgeSpriteIds.ToArray();
                foreach (int spriteId in badgesSprites)
                {
                    Sprite badgeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId);
                    var badge = Instantiate(badgePrefab, allianceCouncilBadgesList.transform);
                    badge.transform.localScale = Vector3.one;
                    badge.transform.localPosition = Vector3.zero;
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(badge.GetComponent<Image>(), badgeSprite, false, Image.Type.Simple, false);
                    badge.GetComponent<BadgeItem>().badgeSprite = badgeSprite;
                }
            }
        }

        public override void OpenMenu()
        {
            base.OpenMenu();

            // The check runs after base.OpenMenu, so a duplicate instance is opened and then
            // destroyed.
            if (singletonObject == gameObject)
            {
                // Each open returns to the main page. The badge picker's active state is left as
                // it was.
                allianceCouncilMenuCreatePanel.SetActive(false);
                allianceCouncilMenuMainPanel.SetActive(true);
                // Takes the first entry with a non-null room of type Council. If no room matches,
                // allianceRoomEntity keeps its earlier value.
                foreach (RoomEntity roomEntity in gameManager.playerShipEntity.roomEntities.ToArray())
                {
                    if(roomEntity.room != null && roomEntity.room.RoomDesign.RoomType == RoomType.Council)
                    {
                        allianceRoomEntity = roomEntity;
                        break;
                    }
                }
            }
            else
            {
                Destroy(gameObject);
            }
        }

        public void OpenCreateAlliancePanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            allianceCouncilMenuMainPanel.SetActive(false);
            allianceCouncilMenuCreatePanel.SetActive(true);
        }

        public void OpenJoinAlliancePanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            // Clears the alliance that AllianceMenuPanel will show, then slides this panel to a y
            // position converted from a UI offset of -100 over 0.3 seconds. When the tween
            // finishes, iTween calls OpenAllianceMenu on this object.
            AllianceMenuPanel.alliance = null;
            iTween.MoveTo(gameObject, iTween.Hash("y", Singleton<SharedManager>.Instance.ConvertScreenToCanvasPosition(new Vector3(0, Singleton<SharedManager>.Instance.GetUIPositionY(-100), 0), gameManager.canvas[0]).y, "time", .3f, "oncomplete", "OpenAllianceMenu", "oncompletetarget", gameObject));
        }

        public void OpenAllianceMenu()
        {
            // Destroys this menu before it opens AllianceMenuPanel.
            DestroyMenu();
            uiManager.OpenMenuPanel("AllianceMenuPanel");
        }

        /// <summary>
        /// Replaces the create page with the badge picker. CloseBadgesPanel switches them back.
        /// </summary>
        public void ChangeAllianceBadge()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            allianceCouncilMenuBadgesPanel.SetActive(true);
            allianceCouncilMenuCreatePanel.SetActive(false);
        }

        /// <summary>
        /// Static, so a caller needs no reference to the panel, and it does nothing if no instance
        /// has registered. It stores the sprite, shows it on the create-page icon and returns to
        /// the create page.
        /// </summary>
        public static void SetNewBadge(Sprite newSprite)
        {
            if (singletonObject != null)
            {
                var alliancePanelScript = singletonObject.GetComponent<AllianceCouncilMenuPanel>();
                alliancePanelScript.selectedBadgeSprite = newSprite;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(alliancePanelScript.allianceCouncilCreatePanelBadgeIcon.GetComponent<Image>(), newSprite, true, Image.Type.Simple, false);
                alliancePanelScript.CloseBadgesPanel();

            }
        }

        /// <summary>
        /// Checks the name, then the badge, then the cost. Both validation messages go to the name
        /// error text and return before the confirm button is disabled. Only a text equal to
        /// string.Empty fails the name check, so whitespace passes.
        /// </summary>
        public void ConfirmAllianceCreation()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            if (allianceCouncilCreatePanelNameTextField.GetComponent<InputField>().text == string.Empty)
            {
                allianceCouncilCreatePanelNameErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You must choose a name for your Alliance!");
                return;
            }
            if (selectedBadgeSprite == null)
            {
                allianceCouncilCreatePanelNameErrorText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You must choose a badge for your Alliance!");
                return;
            }

            // The button stays disabled until a failure path in CreateAlliance or AllianceCreated
            // re-enables it.
            allianceCouncilCreatePanelConfirmButton.GetComponent<Button>().interactable = false;
            if (gameManager.playerShipEntity.ship.TotalMinerals < allianceCreationCost)
            {
                // Example: with 40000 minerals the shortfall is 60000, and starbuxCost is the
                // price of those 60000 minerals.
                int leftoverCost = allianceCreationCost - gameManager.playerShipEntity.ship.TotalMinerals;
                int starbuxCost = Singleton<SharedManager>.Instance.GetStarbuxRequiredToPurchaseResources(leftoverCost);
                // CreateAlliance treats a non-null message as a failure. Otherwise it passes the
                // ship's mineral total as read when the callback runs, and that amount is later
                // deducted.
                Action<ServerMessage> successAction = ((ServerMessage error) => {
                    CreateAlliance(gameManager.playerShipEntity.ship.TotalMinerals, error);
                });
                Action convertAction = () =>
                {
                    uiManager.ConvertStarbuxToResource(gameManager.playerShipEntity.ship.MineralItem, leftoverCost, starbuxCost, successAction);
                };

                // convertAction runs only if the player confirms in the options panel.
                uiManager.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Not enough resources"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Acquire {0} {1} using {2} {3}?"), leftoverCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Minerals"), starbuxCost, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Starbux")), convertAction, 0f);
                return;
            }
            CreateAlliance(allianceCreationCost);
        }

        /// <summary>
        /// With no error, it hides the selection blocker, records the cost, shows the loading panel
        /// and sends the name and the badge sprite id, with AllianceCreated as the callback. An
        /// error shows a popup and re-enables confirm.
        /// </summary>
        public void CreateAlliance(int mineralCost = 0, ServerMessage error = null)
        {
            if (error != null)
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), error.Message, true, null, null);
                allianceCouncilCreatePanelConfirmButton.GetComponent<Button>().interactable = true;
                return;
            }
            uiManager.selectionBlocker.SetActive(false);
            createCost = mineralCost;
            uiManager.loadingPanel.SetActive(true);
            uiManager.loadingText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Creating...");
            SimpleManager.DownloadDelegate callback = AllianceCreated;

            SingletonManager<AllianceManager>.Instance.CreateAlliance(callback, allianceCouncilCreatePanelNameTextField.GetComponent<InputField>().text, selectedBadgeSprite.SpriteId, 0, true);
        }

        /// <summary>
        /// On success it hides the loading panel, subtracts createCost locally, refreshes the
        /// resource and info panels, congratulates the player using AllianceManager's
        /// playerAlliance name, updates the council room's notifications and closes the menu. On
        /// failure it shows the server message and re-enables confirm.
        /// </summary>
        public void AllianceCreated(string url, string message, bool success, Action failAction = null)
        {
            uiManager.loadingPanel.SetActive(false);
            if (success)
            {
                gameManager.playerShipEntity.ship.TotalMinerals -= createCost;
                uiManager.UpdateResourcePanel();
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance"), string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You are now the founder of \"{0}\". Congratulations!"), SingletonManager<AllianceManager>.Instance.playerAlliance.AllianceName), false, null, null);
                uiManager.UpdateInfoPanel();
                allianceRoomEntity.CheckNotifications();
                CloseMenu();
            }
            else
            {
                uiManager.ShowPopupPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, true, null, null);
                allianceCouncilCreatePanelConfirmButton.GetComponent<Button>().interactable = true;
            }
        }

        /// <summary>
        /// Also reached through SetNewBadge, so picking a badge plays the click sound as well.
        /// </summary>
        public void CloseBadgesPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav", default(Vector3));
            allianceCouncilMenuBadgesPanel.SetActive(false);
            allianceCouncilMenuCreatePanel.SetActive(true);
        }

    }

}
