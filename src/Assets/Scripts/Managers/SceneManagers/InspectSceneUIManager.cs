/*
 * Drives the user interface of the scene where another player's ship is inspected: the action
 * buttons, the target's name, alliance, trophy or supply details, the scan effect, asset download
 * progress and leaving the scene. The scene controller in gameManager supplies the target ship and
 * user, and the local user comes from UserManager. InitializeUI styles the buttons and fades the
 * hidden UI layer in, and UpdateUI then decides which panels and buttons apply to the target.
 * DownloadAssetFiles pairs with AssetFilesDownloaded and the AnimateLoadingText coroutine, which
 * share the per-file progress dictionary and the expected file count. GoToScene and its coroutine
 * fade everything out before SharedManager switches scenes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace PixelStarships
{
    public class InspectSceneUIManager : TempSingleton<InspectSceneUIManager>
    {
        #region Public Variables

        public InspectSceneController gameManager;
        public GameObject uiLayer;
        public GameObject selectionLayer;
        public GameObject errorPanel;
        public GameObject errorPanelConfirmButton;
        public Text errorTitleText;
        public Text errorMessageText;
        public GameObject loadingPanel;
        public Text loadingText;
        public GameObject optionsPanel;
        public GameObject notificationsBlocker;
        public GameObject scanEffect;

        public GameObject targetStatsPanel;
        public GameObject targetInfoPanel;
        public GameObject targetSupplyPanel;
        public Text targetSupplyText;
        public GameObject targetTrophyPanel;
        public Text targetTrophyText;
        public Text targetNameText;
        public GameObject targetAllianceText;
        public GameObject targetAllianceIcon;

        public GameObject buttonsPanel;
        public GameObject backButton;
        public GameObject editButton;
        public GameObject scanButton;
        public Text scanButtonText;

        public GameObject donateButton;
        public GameObject donatePanel;
        public Slider donateQuantitySlider;
        public Text donateItemNameText;
        public Text donateItemQuantityText;
        /// <summary>
        /// Read by UpdateDonateQuantity, which only writes the donation texts when this is
        /// non-null.
        /// </summary>
        Item selectedDonationItem;

        /// <summary>
        /// Number of files in the current download request; AnimateLoadingText treats it as the
        /// target count of completed files.
        /// </summary>
        int requiredDownload;

        public bool mouseDragging = false;

        public bool mouseAttached = false;
        public GameObject mouseObject;
        public GameObject selectedObject;
        public GameObject enteredCrew;
        public GameObject enteredRoom;

        float lastMouseDragPosY = 0;
        public float mouseDragTimeDelay = 0.2f;

        float mouseDragTimer = 0;

        /// <summary>
        /// Last reported progress for each file, keyed by file name, so repeated reports for one
        /// file replace its value rather than add to it.
        /// </summary>
        Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
        Coroutine loadingCoroutine;

        /// <summary>
        /// Set once a scene change starts so further GoToScene calls are ignored; nothing in this
        /// class clears it.
        /// </summary>
        bool changingScenes;
        SharedManager sharedManager;
        #endregion

        #region Unity Methods

        void Awake()
        {
            sharedManager = Singleton<SharedManager>.Instance;
            if (Application.isPlaying)
            {
                // The layer starts hidden so that InitializeUI can fade it in.
                uiLayer.SetActive(false);
            }
        }

        void OnEnable()
        {
            if (!Application.isPlaying)
            {

            }
        }

        #endregion

        #region Public Methods

        public void InitializeUI()
        {
			sharedManager = Singleton<SharedManager>.Instance;
            // All four action buttons share the same normal, pressed and disabled sprites.
            Sprite activeSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButton");

			sharedManager.SetImageWithUnitySprite(backButton.GetComponent<Image>(), activeSprite, false, Image.Type.Sliced, false);
			sharedManager.SetImageWithUnitySprite(scanButton.GetComponent<Image>(), activeSprite, false, Image.Type.Sliced, false);
			sharedManager.SetImageWithUnitySprite(editButton.GetComponent<Image>(), activeSprite, false, Image.Type.Sliced, false);
			sharedManager.SetImageWithUnitySprite(donateButton.GetComponent<Image>(), activeSprite, false, Image.Type.Sliced, false);

            Sprite pressedSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonActive");
            Sprite disabledSprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonDisabled");

            Singleton<SharedManager>.Instance.SetImageSpriteStates(backButton.GetComponent<Button>(), pressedSprite, disabledSprite);
			Singleton<SharedManager>.Instance.SetImageSpriteStates(scanButton.GetComponent<Button>(), pressedSprite, disabledSprite);
			Singleton<SharedManager>.Instance.SetImageSpriteStates(editButton.GetComponent<Button>(), pressedSprite, disabledSprite);
			Singleton<SharedManager>.Instance.SetImageSpriteStates(donateButton.GetComponent<Button>(), pressedSprite, disabledSprite);

            if (Application.isPlaying)
            {
                // Scan stays disabled until UpdateUI confirms the player can afford it.
                scanButton.GetComponent<Button>().interactable = false;
                sharedManager.FadePanel(uiLayer, 1, 0.5f, true, 0, true);
            }

            // The label shows the scan price of 2 credits, the same amount ScanEnemyShip deducts
            // and both credit checks test.
            scanButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Scan") + " 2";
        }

        public void UpdateUI()
        {
            sharedManager.FadePanel(buttonsPanel, 1, 0.5f, false, 0, true);

            targetNameText.text = gameManager.targetShip.ShipName;

            // The alliance name and icon appear only when the target belongs to an alliance and
            // English text is not being hidden.
            if (gameManager.targetUser.AllianceId != 0 && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                targetAllianceText.SetActive(true);
                targetAllianceText.GetComponent<Text>().text = gameManager.targetUser.AllianceName;
                sharedManager.SetImageWithUnitySprite(targetAllianceIcon.GetComponent<Image>(), gameManager.targetUser.AllianceSprite, true, Image.Type.Simple, false);
            }
            else
            {
                targetAllianceText.SetActive(false);
            }

            User user = SingletonManager<UserManager>.Instance.user;

			Debug.LogWarning(gameManager.targetShip.ShipDesign.ShipType.ToString());
            // Alliance ships show the owner's credits as supply, and only to a member of the same
            // alliance ranked above Membership1; any other ship shows its owner's trophies.
            if (gameManager.targetShip.ShipDesign.ShipType == ShipType.Alliance)
            {
				if (gameManager.targetUser.AllianceId == user.AllianceId && user.AllianceMembership > AllianceMembership.Membership1)
				{
					targetSupplyText.text = gameManager.targetUser.Credits.ToString();
					targetSupplyPanel.SetActive(true);
				}
            }
            else
            {
                targetTrophyText.text = gameManager.targetUser.Trophy.ToString();
                targetTrophyPanel.SetActive(true);
            }

			// Scan is offered for a non-alliance ship unless the viewer shares the owner's
			// alliance with a rank above Membership1, and for an alliance ship only when it
			// belongs to another alliance.
			if ((gameManager.targetShip.ShipDesign.ShipType != ShipType.Alliance &&
			    (gameManager.targetUser.AllianceId != user.AllianceId || user.AllianceMembership <= AllianceMembership.Membership1)) ||
			    (gameManager.targetShip.ShipDesign.ShipType == ShipType.Alliance && gameManager.targetUser.AllianceId != user.AllianceId))
			{
                scanButton.SetActive(true);
                // With fewer than 2 credits the button is shown but left non-interactable, with a
                // red label.
                if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
                {
                    scanButton.GetComponent<Button>().interactable = true;
                    scanButtonText.color = Color.white;
                }
                else
                {
                    scanButtonText.color = Color.red;
                }
			}

            // For the viewer's own alliance ship, donating is open to any member while editing
            // needs a rank above Membership2.
            if (gameManager.targetShip.ShipDesign.ShipType == ShipType.Alliance && gameManager.targetUser.AllianceId == user.AllianceId)
            {
                editButton.SetActive(user.AllianceMembership > AllianceMembership.Membership2);
                donateButton.SetActive(true);
            }

            targetInfoPanel.SetActive(true);
            backButton.GetComponent<Button>().interactable = true;
        }

        /// <summary>
        /// Return to mainscene
        /// </summary>
        public void ReturnToMainScene()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Set before leaving so the main scene skips its warp animation.
            MainSceneController.noWarpAnimation = true;
            GoToScene("MainScene");
        }

        public void ScanEnemyShip() {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            // The 2-credit cost is deducted locally right after the request, and the button is
            // disabled so one visit allows a single scan; the label colour still reflects whether
            // another scan would be affordable.
            SingletonManager<ShipManager>.Instance.ScanShip(gameManager.targetUser.Id, null);

            SingletonManager<UserManager>.Instance.user.Credits -= 2;
            scanButton.GetComponent<Button>().interactable = false;
            if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
            {
                scanButtonText.color = Color.white;
            }
            else
            {
                scanButtonText.color = Color.red;
            }

            //enable interior for animation
            gameManager.targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 1;
            ScanAnimation();
        }

        /// <summary>
        /// Resetting the scale first means each scan starts the effect at full width; it then
        /// narrows to 1% of its width over 0.5 s, and is deactivated at 0.6 s, just after the
        /// shrink ends.
        /// </summary>
        public void ScanAnimation() {
            scanEffect.transform.localScale = Vector3.one;
            scanEffect.SetActive(true);
            sharedManager.ScaleToAction(null, scanEffect, new Vector3(0.01f, 1, 1), 0.5f, "linear");

            // Fading the exterior out reveals the interior that ScanEnemyShip made visible.
            sharedManager.FadePanel(gameManager.targetShipEntity.shipExterior, 0, 0.5f, false, 0, false);

            sharedManager.DelayDeactivate(scanEffect, 0.6f);
        }

        /// <summary>
        /// With an empty stack finishDel runs at once; otherwise the back button is locked, the
        /// progress coroutine starts, and AssetFileManager reports each file to
        /// AssetFilesDownloaded with the argument 10.
        /// </summary>
        public void DownloadAssetFiles(System.Collections.Stack requiredStack, SimpleManager.GenericDelegate finishDel)
        {
            // A fresh dictionary ensures progress from an earlier request is not counted again.
            fileProgressDictionary = new Dictionary<string, int>();
            loadingText.text = "0%";
            requiredDownload = requiredStack.Count;
            if (requiredDownload > 0)
            {
                loadingPanel.SetActive(true);
                backButton.GetComponent<Button>().interactable = false;
                loadingCoroutine = StartCoroutine(AnimateLoadingText(finishDel));

                AssetFileManager.DownloadAssetsDelegate assetsDelegate = new AssetFileManager.DownloadAssetsDelegate(AssetFilesDownloaded);
                SingletonManager<AssetFileManager>.Instance.downloadAssets(requiredStack, assetsDelegate, 10);
            }
            else
            {
                finishDel();
            }
        }

        public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, System.Action failAction = null)
        {
            // On failure the progress coroutine is stopped, so the finish delegate passed to
            // DownloadAssetFiles never runs; the panel closes, Back is re-enabled and failAction,
            // if any, handles recovery.
            if (!success)
            {
                if (loadingCoroutine != null)
                    StopCoroutine(loadingCoroutine);
                loadingCoroutine = null;
                loadingPanel.SetActive(false);
                backButton.GetComponent<Button>().interactable = true;
                if (failAction != null)
                    failAction();
                return;
            }
            if (fileProgressDictionary.ContainsKey(filename))
            {
                fileProgressDictionary[filename] = fileProgress;
            }
            else
            {
                fileProgressDictionary.Add(filename, fileProgress);
            }
        }

        /// <summary>
        /// Each file's progress is read as a percentage, so the loop ends once the sum reaches 100
        /// times the file count. With 3 files at 100, 50 and 0 the sum is 150, 150 / 100 = 1 is
        /// below 3, and the label shows 150 / 3 = 50%; at 300 it exits. Integer division truncates
        /// both values.
        /// </summary>
        public IEnumerator AnimateLoadingText(SimpleManager.GenericDelegate del)
        {
            loadingPanel.SetActive(true);
            int progress = 0;
            while (progress / 100 < requiredDownload)
            {
                progress = 0;
                foreach (var pair in fileProgressDictionary)
                {
                    progress += pair.Value;
                }
                loadingText.text = string.Format("{0}%", progress / requiredDownload);
                // Polls once per physics step rather than reacting to each report.
                yield return new WaitForFixedUpdate();
            }

            loadingText.text = "100%";

            // Waits one frame so "100%" is drawn before the panel closes and the delegate runs.
            yield return null;
            loadingPanel.SetActive(false);

            if (del != null)
                del();
        }

        public void CreateRooms(ShipEntity shipEntity, Ship.ShipDelegate del)
        {
            // RoomMouseEvent is handed to RoomManager as the click handler for every room it
            // creates, which keeps enteredRoom up to date.
            RoomManager.RoomButtonClickDelegate roomDel = new RoomManager.RoomButtonClickDelegate(RoomMouseEvent);

            SingletonManager<RoomManager>.Instance.CreateRooms(shipEntity: shipEntity, shipDel: del, roomDel: roomDel, feedbackDel: null);
        }

        public void CrewMouseEvent(GameObject crew, EventTriggerType type, PointerEventData data)
        {
            CharacterEntity characterEntity = crew.GetComponent<CharacterEntity>();
            // Crew not marked touchAble are ignored entirely.
            if (characterEntity.touchAble)
            {
                switch (type)
                {
                    case EventTriggerType.PointerEnter:
                        {
                            enteredCrew = crew;
                            // Entering a crew member also records their current room; leaving
                            // clears only the crew, so enteredRoom keeps that room until a room
                            // event changes it. Drag and click events do nothing here.
                            enteredRoom = characterEntity.CurrentRoom.gameObject;
                        }
                        break;
                    case EventTriggerType.PointerExit:
                        {
                            enteredCrew = null;
                        }
                        break;
                    case EventTriggerType.BeginDrag:
                        break;
                    case EventTriggerType.EndDrag:
                        break;
                    case EventTriggerType.PointerClick:
                        break;
                }
            }
        }

        public void RoomMouseEvent(GameObject room, EventTriggerType type, PointerEventData data)
        {
            switch (type)
            {
                case EventTriggerType.PointerEnter:
                    {
                        enteredRoom = room;
                    }
                    break;
                case EventTriggerType.PointerExit:
                    {
                        enteredRoom = null;
                    }
                    break;
                case EventTriggerType.PointerClick:
                    break;
            }
        }

        //use SharedManager.ChangeScene instead. This is specical for this scene
        public void GoToScene(string scene)
        {
            if (!changingScenes)
            {
                changingScenes = true;
                // The interior is hidden immediately, since the scan may have set its alpha to 1.
                gameManager.targetShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 0;
                // LoadingScene is switched to with no preloaded operation. Any other scene starts
                // loading additively in the background with activation held, and the pending
                // operation is passed on so SharedManager can finish it.
                if (scene == "LoadingScene")
                {
                    StartCoroutine(GoToSceneCoroutine(scene));
                }
                else
                {
                    AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
                    operation.allowSceneActivation = false;
                    StartCoroutine(GoToSceneCoroutine(scene, 0f, operation));
                }
            }
        }

        public IEnumerator GoToSceneCoroutine(string scene, float delay = 0, AsyncOperation operation = null)
        {
            // The delay is 0 for both GoToScene paths; the 0.5 s wait below matches FadeAll's
            // default fade time, so the switch happens once the fade ends.
            Configuration.sceneTransitioning = true;
            yield return new WaitForSeconds(delay);
            EasyTTSUtil.StopSpeech();
            FadeAll();

            yield return new WaitForSeconds(0.5f);

            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }

        public void FadeAll(float time = 0.5f)
        {
            sharedManager.FadePanel(uiLayer, 0, time, false, 0, true);
            sharedManager.FadePanel(gameManager.viewPort, 0, time, false, 0, true);
            // The background fades through its material and only if it is active in the hierarchy.
            if (gameManager.background.activeInHierarchy)
                sharedManager.FadeMaterial(gameManager.background, 0, time, false);
        }

        public void ShowOptionsPanel(string title, string message, System.Action<bool> yesAction = null, string yesString = null, string noString = null, string spriteKey = null, float countdownTime = 0)
        {
            // The blocker stops input elsewhere while the dialog is open;
            // OptionsDialogButtonClicked hides it again.
            notificationsBlocker.SetActive(true);
            // The dialog controller receives yesAction directly and is responsible for calling it
            // with the player's choice.
            optionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, yesString, noString, spriteKey, countdownTime, yesAction);
        }
        public void OptionsDialogButtonClicked(bool yes)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            notificationsBlocker.SetActive(false);
        }

        public void EditButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Confirming routes the answer to ConfirmEdit; declining leaves the scene unchanged.
            ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Alliance Station"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Are you sure you want to view and edit your Alliance Station?"), (bool ok) => { ConfirmEdit(ok); }, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"));
        }

        public void ConfirmEdit(bool ok)
        {
            if (ok)
            {
                // Flags the next login as a station login and goes through LoadingScene instead of
                // the main scene.
                UserManager.stationLogin = true;
                MainSceneController.noWarpAnimation = true;
                GoToScene("LoadingScene");
            }
        }

        public void DonateButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            // Toggles the donate panel, so a second press closes it.
            donatePanel.SetActive(!donatePanel.activeSelf);
        }

        public void UpdateDonateQuantity()
        {
            if (selectedDonationItem != null)
            {
                donateItemNameText.text = selectedDonationItem.ItemDesign.ItemDesignName;
                // The slider value is truncated to an int; for example, a value of 3.7 with 10
                // available reads "Quantity: 3/10".
                donateItemQuantityText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Quantity") + ": {0}/{1}", (int)donateQuantitySlider.value, selectedDonationItem.QuantityAvailable);
            }
        }

        public void ConfirmDonate()
        {
        }

        #endregion
    }
}
