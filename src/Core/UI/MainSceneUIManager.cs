/*
 * Runs the main scene's heads-up interface: the stat bars, resource and inventory buttons,
 * notification badges, the immunity countdown and the feedback prompts. Awake caches managers,
 * loads prefabs and hides uiLayer in play mode. InitializeUI then applies sprites and localized
 * labels and sets uiReady. CheckUIReady polls that flag every frame before calling DisplayUI,
 * which refreshes every panel, fades the layer in and later runs UILoaded for attention
 * animations. Update re-reads status every frame, and ShipCurrentHP both computes repaired hull
 * points and toggles the repair icons as a side effect of being read.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Linq;
using SmartLocalization;
using UnityEngine.Purchasing;
using PixelStarships;

namespace PixelStarships
{
    public partial class MainSceneUIManager: TempSingleton<MainSceneUIManager>
    {
        /// <summary>
        /// Holds the player ship entity that ShipCurrentHP, DisplayUI and ImmunityTimer all read
        /// through playerShipEntity.
        /// </summary>
        public MainSceneController gameManager;

        /// <summary>
        /// Root of the whole interface: Awake deactivates it in play mode and DisplayUI fades it
        /// back in once the UI is initialized.
        /// </summary>
        public GameObject uiLayer;
        public GameObject foreLayer;
        public GameObject uiInvisibleScreen;
        public GameObject uiGreyScreen;
        public GameObject selectionBlocker;
        public GameObject immunityPanel;
        public GameObject immunityIcon;
        public Text immunityText;
        public GameObject menuPanel;
        public GameObject inventoryPanel;

        public GameObject devPrimaryMenu;
        public GameObject devDialogMenu;

        [Header("<|| Notifications UI ||>")]
        public PopupPanel popupPanel;

        public GameObject loadingPanel;
        public Text loadingText;

        public GameObject optionsPanel;
        public GameObject optionsPanelNoButton;
        public GameObject optionsPanelYesButton;
        public Text optionsPanelYesButtonText;
        public Text optionsTitleText;
        public Text optionsMessageText;

        public GameObject waitPanel;
        public Text waitMessageText;

        [Header("<|| Stats UI ||>")]
        public GameObject statsPanel;

        public GameObject energyBarFrame;
        public GameObject energyBarContainer;
        public GameObject energyIcon;
        public Text energyText;
        public GameObject shieldBarFrame;
        public GameObject shieldBarContainer;
        public GameObject shieldIcon;
        public GameObject shieldPanel;
        public Text shieldText;
        public GameObject hpBarFrame;
        public GameObject hpBarContainer;
        public GameObject hpIcon;
        public GameObject hpRepairIcon;
        public Text hpText;
        public GameObject shipRepairTimerIcon;
        public Text shipRepairTimerText;

        [Header("<|| Top Left UI ||>")]
        public GameObject topLeftUIFrame;
        public GameObject starbuxPanel;
        public GameObject starbuxIcon;
        public Text starbuxText;
        public GameObject crewPanel;
        public GameObject crewIcon;
        public Text crewText;
        public GameObject mineralPanel;
        public GameObject mineralIcon;
        public GameObject mineralBarFrame;
        public GameObject mineralBar;
        public Text mineralText;
        public GameObject gasPanel;
        public GameObject gasIcon;
        public GameObject gasBarFrame;
        public GameObject gasBar;
        public Text gasText;
        public GameObject itemStoragePanel;
        public GameObject itemStorageIcon;
        public GameObject itemStorageBarFrame;
        public GameObject itemStorageBar;
        public Text itemStorageText;
        public GameObject resourceSubMenuPanel;
        public GameObject resourceSubMenuStarbuxIndicator;
        public GameObject resourceSubMenuCrewIndicator;
        public GameObject resourceSubMenuMineralIndicator;
        public GameObject resourceSubMenuGasIndicator;
        public GameObject resourceSubMenuItemIndicator;
        public GameObject resourceSubMenuIcon;
        public GameObject resourceSubMenuCurrentAmountBarFrame;
        public GameObject resourceSubMenuCurrentAmountBar;
        public Text resourceSubMenuCurrentAmountText;
        public Text resourceSubMenuTitleText;
        public GameObject resourceSubMenuInfoPanel;
        public GameObject resourceSubMenuButton;
        public Text resourceSubMenuButtonText;

        [Header("<|| Bottom Left UI ||>")]
        public GameObject inventoryButtonsFrame;
        public GameObject characterInventoryButton;
        public GameObject characterInventoryIcon;
        public GameObject roomInventoryButton;
        public GameObject roomInventoryIcon;
        public GameObject equipmentInventoryButton;
        public GameObject equipmentInventoryIcon;

        [Header("<|| Bottom Right UI ||>")]
        public GameObject shopButton;
        public GameObject shopIcon;
        public GameObject shopAvailablePurchasesIcon;
        public Text shopAvailablePurchasesText;
        public Text shopButtonText;
        public GameObject missionButton;
        public GameObject missionIcon;
        public Text missionButtonText;
        public GameObject worldButton;
        public GameObject worldIcon;
        public Text worldButtonText;

        [Header("<|| Top Right UI ||>")]
        public GameObject topRightUIFrame;
        public GameObject topRightContainerFrame;
        public GameObject messageButton;
        public GameObject messageIcon;
        public GameObject raceIcon;
        public GameObject optionsIcon;
        public GameObject optionsButton;
        public GameObject allianceIcon;
        public GameObject allianceButton;
        public GameObject trophyIcon;
        public GameObject trophyButton;
        public Text trophyText;
        public Text playerNameText;
        public Text starDateText;
        public GameObject availableAchievementsIcon;
        public Text availableAchievementsText;
        public GameObject newMessagesIcon;
        public Text newMessagesText;

        [Header("<|| Inventory UI ||>")]
        public GameObject inventoryFrame;
        public GameObject characterSortButton;
        public Text characterSortText;
        public GameObject inventoryRoomScroller;
        public GameObject inventoryCharacterScroller;
        public GameObject inventoryEquipmentScroller;
        public GameObject inventoryRoomList;
        public GameObject inventoryCharacterList;
        public GameObject inventoryEquipmentList;

        [Header("<|| SelectionLayer UI ||>")]
        public GameObject selectionHighlight;
        public GameObject selectionMenu;
        public GameObject selectionLayer;

        bool inventoryRoomOpened;
        bool inventoryCharacterOpened;
        bool inventoryEquipmentOpened;

        CharacterEntity selectedCharacter;
        RoomEntity selectedRoom;

        public List<GameObject> energyBars = new List<GameObject>();
        public List<GameObject> shieldBars = new List<GameObject>();
        public List<GameObject> hpBars = new List<GameObject>();

        public bool mouseDragging;

        public GameObject mouseObject;
        public GameObject selectedObject;

        int resourcesSubMenuSelection = -1;
        bool purchasingRoomWithTouchInput;
        RoomDesign purchasingRoomDesign;

        GameObject selectedGrid;

        private SortType _currentSort = 0; 
        /// <summary>
        /// The setter clamps any value outside 0..9 to 0. For example, 12 fails the &lt;= 9 test
        /// and becomes 0, -3 passes that test but Mathf.Max(0, -3) turns it into 0, and 5 is kept
        /// as 5.
        /// </summary>
        public SortType CurrentSort
        {
            get { return _currentSort; }
            set { _currentSort = (SortType)Mathf.Max(0, (int)value <= 9? (int)value : 0); }
        }

        Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
        Coroutine loadingCoroutine;

        System.Action optionsPanelYesAction;

        bool beginDrag = false;
        Vector3 initDragPos;

        // New player period: 2 days
        const double NEW_PLAYER_TIME_INTERVAL = 48.0 * 60.0 * 60.0;

        int requiredDownload;

        GameObject prefab;
        GameObject mouseAttachPrefab;
        GameObject particlePrefab;
        GameObject resourceSubMenuTextPrefab;

        GameObject mouseAttachment;

        Sprite starbuxSprite;
        Sprite supplySprite;
        Sprite rushSprite;
        Sprite leftInventoryButtonSprite;
        Sprite middleInventoryButtonSprite;
        Sprite rightInventoryButtonSprite;
        Sprite leftInventoryButtonActiveSprite;
        Sprite middleInventoryButtonActiveSprite;
        Sprite rightInventoryButtonActiveSprite;

        /// <summary>
        /// Reading this property has side effects: besides returning hull points scaled down by
        /// 100, it shows or hides the repair icons and rewrites the repair countdown text, so every
        /// read also refreshes those widgets.
        /// </summary>
        public double ShipCurrentHP
        {
            get
            {
                // Stays 0 when there is no ship entity or no ship design, and the repair icons are
                // then left untouched.
                double value = 0;
                var playerShipEntity = gameManager.playerShipEntity;
                if (playerShipEntity != null && playerShipEntity.ship.ShipDesign != null)
                {
                    // Time elapsed since the ship record was last updated, measured against
                    // SharedManager's clock.
                    var timeSpan = (sharedManager.CurrentTime() - playerShipEntity.ship.UpdateDate);
                    var rate = playerShipEntity.ship.ShipDesign.RepairTime;
                    // RepairTime is treated as seconds per 100 raw points, so each elapsed
                    // RepairTime adds 100 points. For example, with RepairTime 6 and 60 s elapsed,
                    // curHealPoint is 60 / 6 * 100 = 1000.
                    var curHealPoint = timeSpan.TotalSeconds / rate * 100;

                    // Repair is capped at MaxHp and the result is divided by 100. Continuing the
                    // example, InitialHP 5000 plus 1000 gives 6000, under MaxHp 10000, so value is
                    // 60.
                    value = Math.Min(playerShipEntity.InitialHP + curHealPoint, playerShipEntity.MaxHp) / 100;

                    // Below the capped maximum the ship is still repairing. The timer shows
                    // RepairTime times the missing scaled points, here 6 * (100 - 60) = 240
                    // seconds.
                    if (value < playerShipEntity.MaxHp / 100)
                    {
                        this.hpRepairIcon.SetActive(true);
                        this.shipRepairTimerIcon.SetActive(true);
                        this.shipRepairTimerText.text = Singleton<SharedManager>.Instance.ConvertTimeToString((int)(playerShipEntity.ship.ShipDesign.RepairTime * (playerShipEntity.MaxHp / 100 - value)), TimeFormat.Suffix, true);
                    }
                    else
                    {
                        this.hpRepairIcon.SetActive(false);
                        this.shipRepairTimerIcon.SetActive(false);
                    }
                }
                return value;
            }
        }

        void Awake()
        {
            // Both dev menu objects are destroyed on every Awake, so they are gone before the UI
            // is shown.
            UnityEngine.Object.Destroy(devPrimaryMenu);
            UnityEngine.Object.Destroy(devDialogMenu);

            sharedManager = Singleton<SharedManager>.Instance;
            localizationManager = SingletonManager<LocalizationManager>.Instance;

            // In play mode the interface starts hidden and only appears through DisplayUI's fade,
            // which avoids showing half-initialized panels. In the editor it stays visible.
            if (Application.isPlaying)
            {
                uiLayer.SetActive(false);
            }

            characterSortText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(SortType.LVL.ToString());

            // Prefabs are looked up by name under Resources. The as-cast leaves a field null if
            // the asset is missing or is not a GameObject.
            prefab = Resources.Load("GenericCenterObject") as GameObject;
            mouseAttachPrefab = Resources.Load("MouseAttachPrefab") as GameObject;
            particlePrefab = Resources.Load("ParticleObject") as GameObject;
            resourceSubMenuTextPrefab = Resources.Load("ResourceSubMenuText") as GameObject;
        }

        void OnEnable()
        {
            // Outside play mode the UI is built here so the scene shows its sprites in the editor.
            // In play mode InitializeUI is not called from this method.
            if (!Application.isPlaying)
            {
                spriteManager = SingletonManager<SpriteManager>.Instance;

                InitializeUI();
            }

            // Leaving an alliance refreshes the info panel through this delegate. OnDestroy
            // removes the same handler.
            SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate += UpdateInfoPanel;
        }

        void OnDestroy()
        {
            // The null check covers teardown, when the alliance manager may already be gone before
            // this object is destroyed.
            if (SingletonManager<AllianceManager>.Instance != null)
            {
                SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate -= UpdateInfoPanel;
            }
        }

        void OnApplicationQuit()
        {
            
        }

        /// <summary>
        /// Status widgets such as the bars and repair timer are refreshed once per frame.
        /// </summary>
        void Update()
        {
            this.UpdateStatus();
        }

        public void InitializeUI()
        {
            // In play mode spriteManager is first assigned here, so this method must run before
            // any code that reads spriteManager. In edit mode OnEnable assigns it.
            if (Application.isPlaying)
            {
                spriteManager = SingletonManager<SpriteManager>.Instance;
            }

            UserManager userManager = SingletonManager<UserManager>.Instance;
            AssetFileManager assetFileManager = SingletonManager<AssetFileManager>.Instance;
#region -- Commander Panel--
            // The same two button sprites are fetched once and reused across several buttons, so
            // the bottom-right buttons and the top-right buttons each share one look.
            sharedManager.SetImageWithUnitySprite(raceIcon.GetComponent<Image>(), userManager.user.IconSprite);
            Sprite sprite = this.spriteManager.GetSpriteByKey("newMenuLeftSideButton");
            sharedManager.SetImageWithUnitySprite(this.shopButton.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.missionButton.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.worldButton.GetComponent<Image>(), sprite);
            
            sprite = this.spriteManager.GetSpriteByKey("buttonMessage");
            sharedManager.SetImageWithUnitySprite(this.optionsButton.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.messageButton.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.allianceButton.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.trophyButton.GetComponent<Image>(), sprite);

            Sprite sprite2 = this.spriteManager.GetSpriteByKey("leftSideUiFrame");
            UnityEngine.Sprite topLeftFrameSprite = assetFileManager.ConvertAssetToSprite(sprite2.ImageFileId + ".png", sprite2.X, sprite2.Height + sprite2.Y, sprite2.Width, sprite2.Height, 0.5f, 0.5f, true, 8, 8, 8, 8);
            // The frame is applied as a sliced image so it can stretch to the panel's size while
            // its border regions keep their shape.
            sharedManager.SetImageWithUnitySprite(this.topLeftUIFrame.GetComponent<Image>(), topLeftFrameSprite, false, Image.Type.Sliced);
            
            sprite = spriteManager.GetSpriteByKey("notificationBadge");
            sharedManager.SetImageWithUnitySprite(this.shopAvailablePurchasesIcon.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.availableAchievementsIcon.GetComponent<Image>(), sprite);
            sharedManager.SetImageWithUnitySprite(this.newMessagesIcon.GetComponent<Image>(), sprite);
            #endregion
            #region -- Top Left Format --
            // On a station login the mission button becomes a way back, so the label switches to
            // the "Return" text.
            this.missionButtonText.text = this.localizationManager.GetLocalizedText((!UserManager.stationLogin)? "Mission" : "Return");
            // The text already set on the component in the scene is used as the localization key,
            // and its slot is then overwritten with the translation.
            this.shopButtonText.text = this.localizationManager.GetLocalizedText(this.shopButtonText.text);

            this.starbuxSprite =(Sprite) this.spriteManager.GetSpriteByKey("iconCash");
            this.supplySprite = (Sprite)this.spriteManager.GetSpriteByKey("Supply_Icon");
            // Station logins show the supply icon in the starbux slot, and other logins show the
            // cash icon.
            sharedManager.SetImageWithUnitySprite(this.starbuxIcon,(!UserManager.stationLogin)? this.starbuxSprite : this.supplySprite);
            this.rushSprite = (Sprite)this.spriteManager.GetSpriteByKey("FreeRushButton");

            this.leftInventoryButtonSprite = (Sprite)this.spriteManager.GetSpriteByKey("newMenuCharacterButton");
            this.middleInventoryButtonSprite = (Sprite)this.spriteManager.GetSpriteByKey("MainMenuMiddleInventoryButtonStandard");
            this.rightInventoryButtonSprite = (Sprite)this.spriteManager.GetSpriteByKey("newMenuRoomButton");
            this.leftInventoryButtonActiveSprite = (Sprite)this.spriteManager.GetSpriteByKey("newMenuCharacterButtonActive");
            this.middleInventoryButtonActiveSprite = (Sprite)this.spriteManager.GetSpriteByKey("MainMenuMiddleInventoryButtonActive");
            this.rightInventoryButtonActiveSprite = (Sprite)this.spriteManager.GetSpriteByKey("newMenuRoomButtonActive");
            // When chat is hidden by configuration, the message button is removed and the
            // container's button is made non-interactable so the chat cannot be opened from the
            // frame either.
            if(SingletonManager<Configuration>.Instance.ShouldHideChat)
            {
                this.messageButton.SetActive(false);
                this.topRightContainerFrame.GetComponent<Button>().interactable = false;
            }
            #endregion
            // Set last, so UICheckCoroutine proceeds only after every sprite and label above has
            // been applied.
            uiReady = true;
        }

        /// <summary>
        /// Shared flag between InitializeUI, which sets it, and UICheckCoroutine, which waits on
        /// it.
        /// </summary>
        bool uiReady = false;

        SpriteManager spriteManager;
        SharedManager sharedManager;
        LocalizationManager localizationManager;
        /// <summary>
        /// Safe entry point for showing the UI: DisplayUI is deferred until InitializeUI has
        /// finished, even if that happens later.
        /// </summary>
        public void CheckUIReady()
        {
            this.StartCoroutine(UICheckCoroutine());
        }

        public IEnumerator UICheckCoroutine()
        {
            // Yields one frame per loop, so the wait costs a check per frame and never blocks the
            // main thread.
            while(!uiReady)
            {
                yield return null;
            }
            DisplayUI();
        }

        public void DisplayUI()
        {
            if (Application.isPlaying)
            {
                // Hooks the ship's rush-upgrade action to this manager's RushShipUpgradeClicked
                // handler, so the ship entity can trigger the UI's rush flow.
                this.gameManager.playerShipEntity.rushUpgradeAction = () => { RushShipUpgradeClicked(); };
                UpdateInfoPanel();
                UpdateShopAvailablePurchases();
                UpdateCompletedAchievements();
                UpdateAllResourcePanels();
                // The countdown starts only when immunity remains. A ship with zero immunity never
                // shows the panel.
                if (gameManager.playerShipEntity.ship.ImmunityTimeRemaining > 0)
                {
                    this.StartImmunityTimer();
                }

                // Fades the layer hidden in Awake back in.
                sharedManager.FadePanel(uiLayer, 1, 0.5f, true, 0f, true);
                // UILoaded is scheduled through DelayAction with a 1.0 delay, so its attention
                // animations follow the fade rather than running with it.
                Singleton<SharedManager>.Instance.DelayAction(() => { UILoaded(); }, 1.0f);
            }
        }

        public void UILoaded(){
            // Pulses the mission icon only when HasSinglePlayMissionsAvailable finds a mission the
            // player can still start.
            if (HasSinglePlayMissionsAvailable())
            {
				missionIcon.GetComponent<PunchAnimator>().StartAnimation(0.5f);
            }
            // Station logins hide the trophy button and pulse the starbux slot, which Initialize
            // set to the supply icon.
            if (UserManager.stationLogin)
            {
                this.trophyButton.SetActive(false);
                this.starbuxIcon.GetComponent<PunchAnimator>().StartAnimation(0.5f);
            }

            CheckAchievementRewardsNotification();
		}

        public void CheckAchievementRewardsNotification()
        {
            // Pulses the trophy icon only when at least one achievement reward is waiting to be
            // collected.
            if(SingletonManager<AchievementManager>.Instance.GetNumberOfCollectableAchievements() > 0)
                trophyIcon.GetComponent<PunchAnimator>().StartAnimation(0.5f);
        }

        /// <summary>
        /// Returns true at the first mission that passes every test, and false if the level has no
        /// missions or none pass. The missions come from the player ship's level, and a mission
        /// must be single-play, not yet completed, have no prerequisite (id 0) or a completed one,
        /// and still be open.
        /// </summary>
        public bool HasSinglePlayMissionsAvailable()
        {
            var missionSource = SingletonManager<MissionManager>.Instance;
            var missions = missionSource.GetMissionsAtLevel(SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel);
            var userCompletedMissionDesignIds = SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds;
            // The loop runs over a ToArray snapshot, so the list itself is not enumerated during
            // the checks.
            foreach (var thisMission in missions.ToArray())
            {
                if (thisMission.IsSinglePlay && !userCompletedMissionDesignIds.Contains(thisMission.MissionDesignId))
                {
                    // A RequiredMissionDesignId of 0 means no prerequisite. For example, a mission
                    // requiring id 12 counts only once 12 is among the completed ids.
                    if (thisMission.IsSinglePlay 
                        && (thisMission.RequiredMissionDesignId == 0 || userCompletedMissionDesignIds.Contains(thisMission.RequiredMissionDesignId)))
                    {
                        // AvailableTo must be later than SharedManager's current time, so missions
                        // whose window has closed are skipped.
                        if(thisMission.AvailableTo > Singleton<SharedManager>.Instance.CurrentTime())
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public void StartImmunityTimer()
        {
            this.StopCoroutine("ImmunityTimer");
            this.StartCoroutine(this.ImmunityTimer());
        }

        /// <summary>
        /// Shows the immunity panel and rewrites its countdown every frame while
        /// ImmunityTimeRemaining is positive, then hides the panel.
        /// </summary>
        public IEnumerator ImmunityTimer()
        {
            immunityPanel.SetActive(true);

            // The text is written before the first yield, so the panel never appears with a stale
            // value for a frame.
            immunityText.text = Singleton<SharedManager>.Instance.ConvertTimeToString((int)gameManager.playerShipEntity.ship.ImmunityTimeRemaining, TimeFormat.NoSuffix, true);

            // The loop only reads ImmunityTimeRemaining and never changes it, so it ends when that
            // value reaches zero.
            while (gameManager.playerShipEntity.ship.ImmunityTimeRemaining > 0f)
            {
                yield return null;

                immunityText.text = Singleton<SharedManager>.Instance.ConvertTimeToString((int)gameManager.playerShipEntity.ship.ImmunityTimeRemaining, TimeFormat.NoSuffix, true);
            }

            // One extra frame passes before the panel is hidden.
            yield return null;

            immunityPanel.SetActive(false);
        }

        /// <summary>
        /// Opens the announcements panel when there is news since the last login, recent PvP
        /// battles, or unread system messages, unless a tutorial is running. Separately, it may
        /// queue the review prompt.
        /// </summary>
        public void ShowAnnouncementsMenuPanel()
        {
            // A message is new when its date, as seconds since OriginDate, exceeds the stored
            // last-read value, which defaults to 0. For example, a message 1000 s after OriginDate
            // counts when the stored value is 900.
            int num = SingletonManager<MessageManager>.Instance.inboxMessageList.FindAll(
                delegate(Message thisMessage)
                {
                    return (thisMessage.MessageDate - SingletonManager<Configuration>.Instance.OriginDate).TotalSeconds > PlayerPrefs.GetInt("LastReadSystemMessagesDate");
                }
            ).Count;
            bool hasNewSystemMessage = num > 0;
            // In the editor the system-message test is forced true, so the panel's conditions are
            // always met there.
            if (Application.isEditor)
                hasNewSystemMessage = true;
            if(SingletonManager<SystemManager>.Instance.settings.NewsUpdateDate > SingletonManager<UserManager>.Instance.user.LastLoginDate
                || SingletonManager<BattleManager>.Instance.GetPvPBattlesFromDate(SingletonManager<UserManager>.Instance.user.LastLoginDate, true, 25).Count > 0
                || hasNewSystemMessage)
            {
                // During a tutorial the panel is not opened and the last-read marker is not
                // advanced, so the same messages still count on a later call.
                if (!TutorialManager.tutorialing)
                {
                    OpenMenuPanel("AnnouncementsMenuPanel");
                    // Stores the current time as whole seconds since OriginDate, so messages
                    // counted now are not new next time.
                    PlayerPrefs.SetInt("LastReadSystemMessagesDate", (int)(sharedManager.CurrentTime() - SingletonManager<Configuration>.Instance.OriginDate).TotalSeconds);
                }
            }

            // The review prompt needs English not to be hidden, no earlier answer stored under
            // "HasReviewed", and a ship level of at least 4. It is checked independently of the
            // announcements panel above.
            if(!SingletonManager<Configuration>.Instance.ShouldHideEnglish
                && PlayerPrefs.GetInt("HasReviewed", 0) == 0 && SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel >= 4)
            {
                // The yes/no answer is forwarded to ReviewRequestAnswered, which opens the
                // follow-up question.
                Action<bool> callback = (ok) =>
                {
                    this.ReviewRequestAnswered(ok);
                };
                this.ShowOptionsPanel2(
                    localizationManager.GetLocalizedText("Feedback"),
                    localizationManager.GetLocalizedText("Love Pixel Starships?"),
                    callback,
                    localizationManager.GetLocalizedText("Yes"),
                    localizationManager.GetLocalizedText("No"),
                    null,
                    0f
                );
            }
        }

        /// <summary>
        /// Asks a second question depending on the first answer: a yes leads to a request for a
        /// store review, and a no leads to an offer to send feedback by email.
        /// </summary>
        public void ReviewRequestAnswered(bool yes)
        {
            if(yes)
            {
                // Only a yes opens the store link from configuration.
                Action<bool> callback = (ok) =>
                {
                    if(ok)
                    {
                        Application.OpenURL(SingletonManager<Configuration>.Instance.AppStoreLink);
                    }
                    // HasReviewed is set on either answer, and PlayerPrefs.Save writes it to disk
                    // at once, so the prompt does not reappear even if the app closes.
                    PlayerPrefs.SetInt("HasReviewed", 1);
                    PlayerPrefs.Save();
                };
                this.ShowOptionsPanel2(
                    localizationManager.GetLocalizedText("Feedback"),
                    localizationManager.GetLocalizedText("Your awesome review helps more people find Pixel Starships. This allows us to add new features to the game! Take 15 secs to post a 5 star review?"),
                    callback,
                    localizationManager.GetLocalizedText("Yes"),
                    localizationManager.GetLocalizedText("No"),
                    null,
                    0f
                );
            }
            else
            {
                // Only a yes opens the mail composer through UserSendEmail. Either answer marks
                // the prompt as answered, like the store branch.
                Action<bool> callback = (ok) =>
                {
                    if(ok)
                    {
                        UserSendEmail();
                    }
                    PlayerPrefs.SetInt("HasReviewed", 1);
                    PlayerPrefs.Save();
                };
                this.ShowOptionsPanel2(
                    localizationManager.GetLocalizedText("Feedback"),
                    localizationManager.GetLocalizedText("Email us your feedback so we can improve the game?"),
                    callback,
                    localizationManager.GetLocalizedText("Yes"),
                    localizationManager.GetLocalizedText("No"),
                    null,
                    0f
                );

            }
        }

        /// <summary>
        /// Builds a mailto link whose subject carries the app version. The body adds the ship name,
        /// device key, device model and OS below a separator line so replies can be matched to a
        /// player.
        /// </summary>
        public void UserSendEmail()
        {
            string email = "feedback@studio.example";
            string subject = EmailEscapeURL("Pixel Starships V" + Application.version + " Feedback");
            // Subject and body are both escaped, because the raw newlines and spaces would
            // otherwise break the mailto URL.
            string body = EmailEscapeURL("Please Enter your message here" + "\n\n\n\n" + "________" + "\n\n" + "Please Do Not Modify This" + "\n\n" + "Username: " + SingletonManager<ShipManager>.Instance.playerShip.ShipName + "\n\n" + "DeviceKey: " + SingletonManager<UserManager>.Instance.deviceKey + "\n\n" + "Model: " + SystemInfo.deviceModel + "\n\n" + "OS: " + SystemInfo.operatingSystem + "\n\n" + "________");

            // Application.OpenURL hands the mailto link to the platform, which opens the default
            // mail client.
            Application.OpenURL("mailto:" + email + "?subject=" + subject + "&body=" + body);
        }

        public string EmailEscapeURL(string url)
        {
            return WWW.EscapeURL(url).Replace("+","%20");
        }
            
        /// <summary>
        /// Refreshes the status bars, the resource panel, the resource sub-menu and the inventory
        /// buttons, in that order.
        /// </summary>
        public void UpdateAllResourcePanels()
        {
            UpdateStatusPanel();
            UpdateResourcePanel();
            UpdateResourceSubMenu();
            UpdateInventories();
        }

        /// <summary>
        /// Each inventory button is shown only when its list has at least one child, and the
        /// visible buttons are then skinned as one joined strip.
        /// </summary>
        public void UpdateInventories()
        {
            int buttonCount = 0;
            if (inventoryRoomList.transform.childCount > 0)
            {
                sharedManager.ShowPanel(roomInventoryButton);
                // ignoreLayout takes hidden buttons out of the layout group so they leave no gap
                // between the visible ones.
                roomInventoryButton.GetComponent<LayoutElement>().ignoreLayout = false;
                buttonCount++;
            }
            else
            {
                sharedManager.HidePanel(roomInventoryButton);
                roomInventoryButton.GetComponent<LayoutElement>().ignoreLayout = true;
            }
            if (inventoryCharacterList.transform.childCount > 0)
            {
                sharedManager.ShowPanel(characterInventoryButton);
                characterInventoryButton.GetComponent<LayoutElement>().ignoreLayout = false;
                buttonCount++;
            }
            else
            {
                sharedManager.HidePanel(characterInventoryButton);
                characterInventoryButton.GetComponent<LayoutElement>().ignoreLayout = true;
            }
            if (inventoryEquipmentList.transform.childCount > 0)
            {
                sharedManager.ShowPanel(equipmentInventoryButton);
                equipmentInventoryButton.GetComponent<LayoutElement>().ignoreLayout = false;
                buttonCount++;
            }
            else
            {
                sharedManager.HidePanel(equipmentInventoryButton);
                equipmentInventoryButton.GetComponent<LayoutElement>().ignoreLayout = true;
            }

            // A lone visible button gets the middle-button sprites in place of a left or right end
            // piece, and the method returns early.
            if (buttonCount == 1)
            {
                foreach (var button in this.inventoryButtonsFrame.GetComponent<InventoryButtons>().buttons)
                {
                    // The buttons are walked in InventoryButtons order, and a CanvasGroup alpha
                    // above zero is taken as visible.
                    if (button.GetComponent<CanvasGroup>().alpha>0)
                    {
                        Sprite sprite = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("MainMenuMiddleInventoryButtonActive");
                        sharedManager.SetImageWithUnitySprite(button.GetComponent<Image>(), sprite);
                        Sprite sprite2 = SingletonManager<SpriteManager>.Instance.GetSpriteByKey("MainMenuMiddleInventoryButtonStandard");
                        sharedManager.SetImageSpriteStates(button.GetComponent<Button>(), sprite2);
                    }
                }
                return;
            }
            else
            {
                // count is the position of each visible button in the strip. With three visible
                // buttons, position 1 gets left sprites, 2 gets middle (2 < 3) and 3 gets right.
                // With two, they get left and right. With none, nothing changes.
                int count = 0;
                Sprite activeSprite = null;
                Sprite normalSprite = null;
                Vector2 activeSpritePosOffset = Vector2.zero;
                foreach (GameObject activeButton in this.inventoryButtonsFrame.GetComponent<InventoryButtons>().buttons)
                {                  
                    if (activeButton.GetComponent<CanvasGroup>().alpha > 0)
                    {
                        count++;
                        // The button's first child holds the highlight image, and only that child
                        // is shifted.
                        GameObject activeSpriteImage = activeButton.transform.GetChild(0).gameObject;
                        if (count == 1)
                        {
                            activeSprite = this.leftInventoryButtonActiveSprite;
                            normalSprite = this.leftInventoryButtonSprite;
                            // The left piece's highlight is nudged 5 units right, and the right
                            // piece's highlight 5 units left. Middle pieces do not set a new
                            // offset.
                            activeSpritePosOffset = new Vector2(5, 0);
                        }
                        else if (count < buttonCount)
                        {
                            activeSprite = this.middleInventoryButtonActiveSprite;
                            normalSprite = this.middleInventoryButtonSprite;
                        }
                        else
                        {
                            activeSprite = this.rightInventoryButtonActiveSprite;
                            normalSprite = this.rightInventoryButtonSprite;
                            activeSpritePosOffset = new Vector2(-5, 0);
                        }

                        // The active sprite goes on the Image, while the normal sprite is passed
                        // to SetImageSpriteStates for the Button's states.
                        sharedManager.SetImageWithUnitySprite(activeButton.GetComponent<Image>(), activeSprite);
                        sharedManager.SetImageSpriteStates(activeButton.GetComponent<Button>(), normalSprite);
                        // Applies the offset chosen above to the highlight child's anchored
                        // position.
                        activeSpriteImage.GetComponent<RectTransform>().anchoredPosition = activeSpritePosOffset;
                    }
                }
            }

        }
       
    }

}
