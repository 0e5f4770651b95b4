/*
 * Drives the battle scene's on-screen interface from the moment an opponent is being sought until
 * the battle ends. The matchmaking part shows the found target, its reward estimates and a
 * countdown, and offers scan, keep-looking, start and cancel actions that call into the battle
 * manager and the scene controller. The battle part builds segmented HP, shield, energy and
 * per-weapon power bars from prefab clones once per battle, then redraws them in place from the
 * ship entities' live values. Pointer handlers record the hovered crew and room in shared fields,
 * and the drag and drop handlers read those fields when a drag ends to queue target, power, item
 * and escape commands with the battle manager. The remaining methods cover asset download
 * progress, result panels, replay controls, debug frame input, dialogs and purchase feedback.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using UnityEngine.Purchasing;
using System;

namespace PixelStarships
{
    /// <summary>
    /// Scene-scoped singleton that owns every battle-scene UI reference wired in the inspector.
    /// InitializeUI must run before the matchmaking or battle methods, because it loads the sprites
    /// that the bar builders and ammo display later apply.
    /// </summary>
    public class BattleSceneUIManager : TempSingleton<BattleSceneUIManager>
    {
        /// <summary>
        /// Minimum number of seconds between two power steps while dragging a weapon's power bar;
        /// MouseDragTimer counts down from this value.
        /// </summary>
        public float mouseDragTimeDelay = 0.2f;
        /// <summary>
        /// Scene controller that supplies the attacking and defending ship entities, the mouse
        /// tracker, the camera and scene changes.
        /// </summary>
        public BattleSceneController gameManager;
        public GameObject matchmakingUILayer;
        public GameObject battleUILayer;
        public GameObject chatUILayer;
        public GameObject selectionLayer;
        /// <summary>
        /// Clones made by InitializePlayerStatusUI; the element at index i stands for the i-th
        /// 100-point block of the attacking ship's shield.
        /// </summary>
        public List<GameObject> playerShieldBars = new List<GameObject>();
        /// <summary>
        /// One clone per 100 HP of the attacking ship; UpdatePlayerStatusUI shows or hides them by
        /// index.
        /// </summary>
        public List<GameObject> playerHPBars = new List<GameObject>();
        public List<GameObject> enemyShieldBars = new List<GameObject>();
        public List<GameObject> enemyHPBars = new List<GameObject>();
        /// <summary>
        /// One clone per unit of the UI ship's maximum power; UpdateShipPowerUI tints them.
        /// </summary>
        public List<GameObject> energyBars = new List<GameObject>();
        public GameObject dummyPrefab;
        public GameObject errorPanel;
        public GameObject errorPanelConfirmButton;
        public Text errorTitleText;
        public Text errorMessageText;
        public GameObject loadingPanel;
        public Text loadingText;
        public GameObject optionsPanel;
        public GameObject notificationsBlocker;
        public GameObject scanEffect;

        public GameObject matchmakingPotentialResourceRewardsPanel;
        public GameObject matchmakingMineralGainsIcon;
        public Text matchmakingMineralGainsText;
        public GameObject matchmakingGasGainsIcon;
        public Text matchmakingGasGainsText;
        public GameObject matchmakingTrophyGainsIcon;
        public Text matchmakingTrophyGainsText;
        public GameObject matchmakingTargetInfoPanel;
        public Text matchmakingTargetNameText;
        public GameObject matchmakingTargetAllianceText;
        public GameObject matchmakingTargetAllianceIcon;
        public GameObject matchmakingScanButton;
        public GameObject matchmakingScanCostIcon;
        public Text matchmakingScanButtonText;
        public GameObject matchmakingCancelButton;
        public Text matchmakingCancelButtonText;
        public GameObject matchmakingKeepLookingButton;
        public Text matchmakingKeepLookingButtonText;
        public GameObject matchmakingDebugButton;
        public GameObject matchmakingStartBattleButton;
        public Text matchmakingStartBattleButtonText;
        public Text matchmakingMiddleScreenText;
        public GameObject matchmakingButtonsPanel;


        public GameObject playerShieldBarFrame;
        public GameObject playerShieldBarContainer;
        public GameObject playerShieldIcon;
        public GameObject playerShieldPanel;
        public Text playerShieldText;
        public GameObject playerHPBarFrame;
        public GameObject playerHPBarContainer;
        public GameObject playerHPIcon;
        public Text playerHPText;
        public Text playerNameText;
        public GameObject playerAllianceIcon;
        public Text playerAllianceNameText;
        public GameObject escapeButton;
        public Text escapeChanceText;
        public Text battleTimeLeft;
        public GameObject enemyShieldBarFrame;
        public GameObject enemyShieldBarContainer;
        public GameObject enemyShieldIcon;
        public GameObject enemyShieldPanel;
        public Text enemyShieldText;
        public GameObject enemyHPBarFrame;
        public GameObject enemyHPBarContainer;
        public GameObject enemyHPIcon;
        public Text enemyHPText;
        public GameObject energyBarFrame;
        public Text enemyNameText;
        public GameObject enemyAllianceIcon;
        public Text enemyAllianceNameText;

        public GameObject weaponsPanel;
        public GameObject weaponsPageButtonsPanel;
        public GameObject weaponsPageUp;
        public GameObject weaponsPageDown;
        /// <summary>
        /// Fixed weapon slots. A page of rooms is mapped onto them, so a room's index is the slot
        /// index plus the page times the slot count.
        /// </summary>
        public GameObject[] weaponPanel;
        public GameObject weaponsAmmoSelectionPanel;
        public GameObject viewPlayerShipButton;
        public GameObject viewEnemyShipButton;
        public Text frameText;
        public GameObject battleStartPanel;
        public GameObject battleStartImageInner;
        public GameObject battleStartImageOuter;
        public VictoryPanel victoryPanel;
        public DefeatPanel defeatPanel;
        public GameObject escapePanel;
        public GameObject escapeImage;
        public GameObject gameOverButton;
        public GameObject challengeResultsPanel;
        public Text challengeResultsWinText;
        public Text challengeResultsLossesText;
        public GameObject debugUnpauseButton;
        public InputField debugGoToFrameInputField;
        public InputField debugSkipFrameInputField;
        public GameObject replayOptionsPanel;
        public GameObject replayRestartButton;
        public GameObject replayPauseResumeButton;
        public GameObject replaySpeedUpButton;
        public GameObject syncText;
        /// <summary>
        /// Template cloned for every HP, shield, energy and power-cell segment.
        /// </summary>
        public GameObject prefab;

        private const float BATTLE_TIME = 180.0f;
        /// <summary>
        /// True while the camera is focused on the attacking ship; UpdateViewButtons shows only the
        /// button that switches to the other ship.
        /// </summary>
        public bool viewingPlayerShip;
        /// <summary>
        /// Zero-based page of battle rooms currently shown in the weapon slots, clamped to the
        /// range 0 to maxWeaponPage.
        /// </summary>
        private int currentWeaponPage = 0;
        /// <summary>
        /// Last valid page index. It is computed in InitializeBattleUI and becomes -1 when the ship
        /// has no battle rooms.
        /// </summary>
        private int maxWeaponPage = 0;
        private Sprite hpBarSprite;
        private Sprite shipEnergyBarSprite;
        private Sprite weaponEnergyBarSprite;
        private Sprite shieldBarSprite;
        private Sprite mineralSprite;
        private Sprite gasSprite;
        private Sprite starbuxSprite;
        private Sprite trophySprite;
        private Sprite aimSprite;
        private Sprite crossSprite;
        /// <summary>
        /// Ship whose weapons, power and crew drive the lower UI: the defending ship when it is the
        /// player's own ship, otherwise the attacking ship.
        /// </summary>
        private ShipEntity uiShipEntity;
        /// <summary>
        /// Slot index of the weapon whose aim icon is being dragged, or -1 when no aim drag is in
        /// progress.
        /// </summary>
        private int selectedWeapon = -1;
        /// <summary>
        /// Number of files in the current download batch; AnimateLoadingText treats 100 progress
        /// points per file as complete.
        /// </summary>
        private int requiredDownload;
        /// <summary>
        /// Latest progress value, from 0 to 100, reported for each file name in the current batch;
        /// it is replaced at the start of each batch.
        /// </summary>
        private Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
        /// <summary>
        /// Handle of the loading-text coroutine, kept so that a failed download can stop it.
        /// </summary>
        private Coroutine loadingCoroutine;
        /// <summary>
        /// Set while the 30-second matchmaking countdown may still run; clearing it makes the
        /// countdown loop exit without leaving the scene.
        /// </summary>
        private bool searchTimerStarted;
        public bool mouseDragging = false;
        /// <summary>
        /// True while a line, an aim icon or another object follows the pointer. The view-ship
        /// buttons switch ships on hover only while this is set.
        /// </summary>
        public bool mouseAttached = false;
        public GameObject mouseObject = null;
        public GameObject selectedObject = null;
        /// <summary>
        /// Crew member under the pointer, set on PointerEnter and cleared on exit.
        /// </summary>
        public GameObject enteredCrew = null;
        /// <summary>
        /// Room under the pointer, shared by room and crew hover events and read when a crew or aim
        /// drag ends.
        /// </summary>
        public GameObject enteredRoom = null;
        /// <summary>
        /// Pointer height at the last power step. Each throttled drag tick compares against it to
        /// decide up or down.
        /// </summary>
        private float lastMouseDragPosY;
        /// <summary>
        /// Seconds left before the next power step may be taken. Zero or below means a step is
        /// allowed now.
        /// </summary>
        private float mouseDragTimer = 0;
        /// <summary>
        /// Power of the dragged room when the drag began; it is compared at drag end to decide
        /// which tutorial step to complete.
        /// </summary>
        private int originalAssignedPower = 0;
        /// <summary>
        /// Power value requested during the current drag. It is tracked locally and stepped by one
        /// per tick, independent of what the room reports.
        /// </summary>
        private int newAssignedPower = 0;
        /// <summary>
        /// Clone of the aim icon that follows the pointer during an aim drag; it is destroyed in
        /// StopAimDrag.
        /// </summary>
        private GameObject dragAimIcon;
        private Action optionsPanelYesAction;
        /// <summary>
        /// Callback run once the error panel is closed. It is replaced by each ShowErrorPanel call.
        /// </summary>
        private Action errorPanelCloseAction;

        private SharedManager sharedManager;
        private SpriteManager spriteManager;




        /// <summary>
        /// Caches the shared and sprite managers so later methods do not look them up again. When
        /// playing, it hides the matchmaking layer, which ShowMatchmakingUI later fades in.
        /// </summary>
        void Awake()
        {
            Debug.LogWarning("BattleUIAwake");
            sharedManager = Singleton<SharedManager>.Instance;
            spriteManager = SingletonManager<SpriteManager>.Instance;
            if (Application.isPlaying)
            {
                matchmakingUILayer.SetActive(false);
            }
        }

        // Use this for initialization
        void Start()
        {
        }

        // Update is called once per frame
        void Update()
        {
        }

        void OnEnable()
        {
            if (!Application.isPlaying)
            {
            }
        }

        /// <summary>
        /// Applies the skin sprites to the matchmaking buttons, status frames, view arrows and
        /// every weapon slot. It also caches the bar and icon sprites that the bar builders and
        /// UpdateMissileAmmo use later. It runs before any other UI method that reads those cached
        /// sprites.
        /// </summary>
        public void InitializeUI()
        {
            hpBarSprite = spriteManager.GetSpriteByKey("statusBarHP");
            shieldBarSprite = spriteManager.GetSpriteByKey("statusBarShield");
            starbuxSprite = spriteManager.GetSpriteByKey("iconCash");
            mineralSprite = spriteManager.GetSpriteByKey("iconMineral");
            gasSprite = spriteManager.GetSpriteByKey("iconFuel");
            shipEnergyBarSprite = spriteManager.GetSpriteByKey("buttonPowerControlBarCellYellowBig");
            weaponEnergyBarSprite = spriteManager.GetSpriteByKey("buttonPowerControlBarCellYellow");
            crossSprite = spriteManager.GetSpriteByKey("missileDisableCrossSign");

            sharedManager.SetImageWithUnitySprite(matchmakingScanCostIcon.GetComponent<Image>(), starbuxSprite);
            sharedManager.SetImageWithUnitySprite(matchmakingMineralGainsIcon.GetComponent<Image>(), mineralSprite);
            sharedManager.SetImageWithUnitySprite(matchmakingGasGainsIcon.GetComponent<Image>(), gasSprite);

            Sprite normalSprite = spriteManager.GetSpriteByKey("OpponentButton");
            // All five matchmaking buttons share one sliced sprite; the highlighted and disabled
            // states are assigned below from two further sprites.
            sharedManager.SetImageWithUnitySprite(matchmakingCancelButton.GetComponent<Image>(), normalSprite, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(matchmakingKeepLookingButton.GetComponent<Image>(), normalSprite, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(matchmakingStartBattleButton.GetComponent<Image>(), normalSprite, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(matchmakingScanButton.GetComponent<Image>(), normalSprite, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(matchmakingDebugButton.GetComponent<Image>(), normalSprite, false, Image.Type.Sliced);
            Sprite highlightSprite = spriteManager.GetSpriteByKey("OpponentButtonActive");
            Sprite disbaleSprite = spriteManager.GetSpriteByKey("OpponentButtonDisabled");
            sharedManager.SetImageSpriteStates(matchmakingCancelButton.GetComponent<Button>(), highlightSprite, disbaleSprite);
            sharedManager.SetImageSpriteStates(matchmakingKeepLookingButton.GetComponent<Button>(), highlightSprite, disbaleSprite);
            sharedManager.SetImageSpriteStates(matchmakingDebugButton.GetComponent<Button>(), highlightSprite, disbaleSprite);
            sharedManager.SetImageSpriteStates(matchmakingStartBattleButton.GetComponent<Button>(), highlightSprite, disbaleSprite);
            sharedManager.SetImageSpriteStates(matchmakingScanButton.GetComponent<Button>(), highlightSprite, disbaleSprite);

            Sprite hpIcon = spriteManager.GetSpriteByKey("iconHP");
            sharedManager.SetImageWithUnitySprite(playerHPIcon.GetComponent<Image>(), hpIcon, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(enemyHPIcon.GetComponent<Image>(), hpIcon, false, Image.Type.Sliced);
            Sprite shieldIcon = spriteManager.GetSpriteByKey("iconShield");
            sharedManager.SetImageWithUnitySprite(playerShieldIcon.GetComponent<Image>(), shieldIcon, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(enemyShieldIcon.GetComponent<Image>(), shieldIcon, false, Image.Type.Sliced);
            Sprite barBG = spriteManager.GetSpriteByKey("statusBarBG");
            sharedManager.SetImageWithUnitySprite(playerHPBarFrame.GetComponent<Image>(), barBG, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(playerShieldBarFrame.GetComponent<Image>(), barBG, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(enemyHPBarFrame.GetComponent<Image>(), barBG, false, Image.Type.Sliced);
            sharedManager.SetImageWithUnitySprite(enemyShieldBarFrame.GetComponent<Image>(), barBG, false, Image.Type.Sliced);


            Sprite EnemyArrow = spriteManager.GetSpriteByKey("arrowEnemy");
            sharedManager.SetImageWithUnitySprite(viewPlayerShipButton.GetComponent<Image>(), EnemyArrow);
            sharedManager.SetImageWithUnitySprite(viewEnemyShipButton.GetComponent<Image>(), EnemyArrow);

            Sprite weaponPageSprite = spriteManager.GetSpriteByKey("battleKeyTurnningButton");
            sharedManager.SetImageWithUnitySprite(weaponsPageDown.GetComponent<Image>(), weaponPageSprite);
            sharedManager.SetImageWithUnitySprite(weaponsPageUp.GetComponent<Image>(), weaponPageSprite);

            sharedManager.SetImageWithUnitySprite(energyBarFrame.GetComponent<Image>(), spriteManager.GetSpriteByKey("energyBarBG"));

            sharedManager.SetImageWithUnitySprite(replayPauseResumeButton.GetComponent<Image>(), spriteManager.GetSpriteByKey("replay_Pause"));

            sharedManager.SetImageWithUnitySprite(weaponsAmmoSelectionPanel.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonOptionsWeaponBG"));

            // Each weapon slot gets the same frame, bar, aim and missile button art; the per-room
            // logo is set later in UpdateWeaponsUI.
            for (int i = 0; i < weaponPanel.Length; i++)
            {
                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().powerControlIconFrame.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonPowerControlBG"));
                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().powerControlBarFrame.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonPowerControlBarBG"));
                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().powerControlBarCell.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonPowerControlBarCellLightBlue"));

                // The loading fill is applied as sliced and then switched to a vertical Filled
                // image. This lets UpdateWeaponsUI show a room's progress through fillAmount,
                // where 0.25 fills a quarter of the height.
                GameObject PCIF = weaponPanel[i].GetComponent<WeaponUI>().powerControlIconFill;
				sharedManager.SetImageWithUnitySprite(PCIF.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonPowerControlLoadingBG"), true, Image.Type.Sliced);
				PCIF.GetComponent<Image>().type = Image.Type.Filled;
                PCIF.GetComponent<Image>().fillMethod = Image.FillMethod.Vertical;

                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().aimIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconAiming"), false);

                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().missileAimIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("iconAiming"));
                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().missileAimButton.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonLeftTargetCell"));

                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().missileAmmoButton.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonLeftTargetCell"));

                Singleton<SharedManager>.Instance.SetImageSpriteStates(weaponPanel[i].GetComponent<WeaponUI>().missileAimButton.GetComponent<Button>(), spriteManager.GetSpriteByKey("buttonLeftTargetCellClick"), null);

                Singleton<SharedManager>.Instance.SetImageSpriteStates(weaponPanel[i].GetComponent<WeaponUI>().missileAmmoButton.GetComponent<Button>(), spriteManager.GetSpriteByKey("buttonLeftTargetCellClick"), null);

                sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().aimButton.GetComponent<Image>(), spriteManager.GetSpriteByKey("buttonTargetCell"));
                Singleton<SharedManager>.Instance.SetImageSpriteStates(weaponPanel[i].GetComponent<WeaponUI>().aimButton.GetComponent<Button>(), spriteManager.GetSpriteByKey("buttonTargetCellClick"), null);
            }

            // During play the action buttons stay locked until EnableMatchmakingButtons runs, one
            // second after a match is found.
            if (Application.isPlaying)
            {
                matchmakingStartBattleButton.GetComponent<Button>().interactable = false;
                matchmakingDebugButton.GetComponent<Button>().interactable = false;
                matchmakingKeepLookingButton.GetComponent<Button>().interactable = false;
                matchmakingScanButton.GetComponent<Button>().interactable = false;
            }

            // The frame counter is shown only in the editor or in development builds.
            if (Application.isEditor || Debug.isDebugBuild)
            {
                frameText.gameObject.SetActive(true);
            }
        }


        /*
         * 
         *   M A T C H M A K I N G   U I
         * 
         */
        public void ShowMatchmakingUI()
        {
            matchmakingKeepLookingButton.SetActive(SingletonManager<BattleManager>.Instance.currentBattle == null ||
                  SingletonManager<BattleManager>.Instance.currentBattle.MissionDesignId == 0);

            // The scan label carries its fixed price of 2, which matches the credits that
            // ScanEnemyShip deducts.
            matchmakingScanButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Scan") + " 2";
            // These labels use their current text as the localization key and replace it with the
            // translated string.
            matchmakingKeepLookingButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(matchmakingKeepLookingButtonText.text);
            matchmakingStartBattleButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(matchmakingStartBattleButtonText.text);
            matchmakingCancelButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(matchmakingCancelButtonText.text);

            sharedManager.FadePanel(matchmakingUILayer, 1, 0.5f, true);
            sharedManager.FadePanel(matchmakingButtonsPanel, 1, 0.5f, true);
        }

        /// <summary>
        /// Cancel handler. It locks the cancel button so it cannot fire twice, then leaves for the
        /// main scene: directly when there is no battle, or after the server reply to a reject
        /// request when a battle exists.
        /// </summary>
        public void RunAway()
        {
            matchmakingCancelButton.GetComponent<Button>().interactable = false;
            SingletonManager<TutorialManager>.Instance.tutorialDrop(TutorialStep.FirstBattleStart);
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            if (SingletonManager<BattleManager>.Instance.currentBattle != null)
            {
                // The callback is invoked with the server message; RejectBattleComplete returns to
                // the main scene whatever that message says.
                Action<ServerMessage> action = (ServerMessage error) =>
                    {
                        RejectBattleComplete(error);
                    };
                SingletonManager<BattleManager>.Instance.RejectBattle(SingletonManager<BattleManager>.Instance.currentBattle.BattleId, action);	
            }
            else
            {
                // Tells the main scene to skip its warp animation on arrival.
                MainSceneController.noWarpAnimation = true;
                gameManager.GoToScene("MainScene");
            }
        }

        /// <summary>
        /// Completion of the reject request. The error argument is not inspected, so success and
        /// failure both return to the main scene without the warp animation.
        /// </summary>
        public void RejectBattleComplete(ServerMessage error)
        {
            MainSceneController.noWarpAnimation = true;
            gameManager.GoToScene("MainScene");
        }

        /// <summary>
        /// Maps a reward-to-capacity ratio onto a localized tier name. Values up to 0.03 give
        /// BARREN, up to 0.06 POOR, up to 0.09 MEDIUM, up to 0.2 WEALTHY, and anything higher
        /// JACKPOT. For example, 0.05 gives POOR and 0.25 gives JACKPOT.
        /// </summary>
        public string GetRewardName(float diff)
        {
            string result = PotentialResourceReward.BARREN.ToString();
            if (diff <= 0.03)
            {
                result = PotentialResourceReward.BARREN.ToString();
            }
            else if (diff <= 0.06)
            {
                result = PotentialResourceReward.POOR.ToString();
            }
            else if (diff <= 0.09)
            {
                result = PotentialResourceReward.MEDIUM.ToString();
            }
            else if (diff <= 0.2)
            {
                result = PotentialResourceReward.WEALTHY.ToString();
            }
            else if (diff > 0.2)
            {
                result = PotentialResourceReward.JACKPOT.ToString();
            }

            return SingletonManager<LocalizationManager>.Instance.GetLocalizedText(result);
        }

        /// <summary>
        /// Fills the matchmaking panels for the battle the battle manager has just found. It shows
        /// resource tiers relative to the attacker's capacity, a trophy comparison and the target's
        /// name and alliance. It starts the search countdown when appropriate and schedules the
        /// buttons to unlock after one second.
        /// </summary>
        public void MatchFound()
        {
            Battle battle = SingletonManager<BattleManager>.Instance.currentBattle;

            int mineralCap = SingletonManager<BattleManager>.Instance.attackingShip.MineralCapacity;
            int gasCap = SingletonManager<BattleManager>.Instance.attackingShip.GasCapacity;

            float mineralDiff = 0.0f;
            float gasDiff = 0.0f;

            // A zero capacity leaves the ratio at 0, which GetRewardName reports as BARREN, and
            // also avoids dividing by zero.
            if (mineralCap != 0)
            {
                // Example: a 600-mineral win reward against a 10000 capacity gives 0.06, which is
                // reported as POOR.
                mineralDiff = (float)battle.WinMineralsResult / (float)mineralCap;
            }
            if (gasCap != 0)
            {
                gasDiff = (float)battle.WinGasResult / (float)gasCap;
            }

            matchmakingMineralGainsText.text = GetRewardName(mineralDiff);
            matchmakingGasGainsText.text = GetRewardName(gasDiff);

            // The result is EVEN when each trophy value is within 30% of the other. For win 10 and
            // lose 12: 13 > 12 and 10 < 15.6, so EVEN. For win 5 and lose 12 the first test fails
            // (6.5 is not above 12), and 5 < 12 gives LOWER. Any other case is HIGHER.
            if (battle.WinTrophyResult * 1.3f > battle.LoseTrophyResult && battle.WinTrophyResult < battle.LoseTrophyResult * 1.3f)
            {
                matchmakingTrophyGainsText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(PotentialTrophyReward.EVEN.ToString());
                matchmakingTrophyGainsText.color = sharedManager.colorPresets["unique"];
            }
            else if (battle.WinTrophyResult < battle.LoseTrophyResult)
            {
                matchmakingTrophyGainsText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(PotentialTrophyReward.LOWER.ToString());
                matchmakingTrophyGainsText.color = sharedManager.colorPresets["elite"];
            }
            else
            {
                matchmakingTrophyGainsText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(PotentialTrophyReward.HIGHER.ToString());
                matchmakingTrophyGainsText.color = sharedManager.colorPresets["hero"];
            }

            matchmakingTargetNameText.text = SingletonManager<BattleManager>.Instance.defendingShip.ShipName;

            // Alliance details are shown only when the target belongs to an alliance and the
            // configuration does not hide English text.
            if (SingletonManager<BattleManager>.Instance.defendingShip.AllianceId != 0 && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                matchmakingTargetAllianceText.SetActive(true);
                matchmakingTargetAllianceText.GetComponent<Text>().text = SingletonManager<BattleManager>.Instance.defendingShip.AllianceName;
                sharedManager.SetImageWithUnitySprite(matchmakingTargetAllianceIcon.GetComponent<Image>(), SingletonManager<BattleManager>.Instance.defendingShip.AllianceSprite, true, Image.Type.Simple);
            }
            else
            {
                matchmakingTargetAllianceText.SetActive(false);
            }

            matchmakingPotentialResourceRewardsPanel.SetActive(true);
            matchmakingTargetInfoPanel.SetActive(true);

            // Only live, non-mission searches get the 30-second countdown; replays and missions
            // show an empty middle text instead.
            if (!battle.isReplay && battle.MissionDesignId == 0)
            {
                StartCoroutine(MatchMakingTimer());
            }
            else
            {
                matchmakingMiddleScreenText.text = string.Empty;
            }

            // Invoke calls the method by its string name, so renaming EnableMatchmakingButtons
            // would silently stop the buttons from unlocking.
            Invoke("EnableMatchmakingButtons", 1.0f);
        }

        /// <summary>
        /// Unlocks cancel, start and debug, and fades in the start button. Keep-looking is unlocked
        /// only outside missions and replays. Scan is unlocked only when the user has at least 2
        /// credits; otherwise its label turns red and the button stays disabled.
        /// </summary>
        public void EnableMatchmakingButtons()
        {
            matchmakingCancelButton.GetComponent<Button>().interactable = true;
            matchmakingStartBattleButton.GetComponent<Button>().interactable = true;
            matchmakingDebugButton.GetComponent<Button>().interactable = true;
            sharedManager.FadePanel(matchmakingStartBattleButton, 1, 0.5f, true);

            if (SingletonManager<BattleManager>.Instance.missionEvent == null && BattleManager.replayId == 0)
            {
                matchmakingKeepLookingButton.GetComponent<Button>().interactable = true;
                sharedManager.FadePanel(matchmakingKeepLookingButton, 1, 0.5f, true);
            }

            if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
            {
                matchmakingScanButton.GetComponent<Button>().interactable = true;
                matchmakingScanButtonText.color = Color.white;
            }
            else
            {
                matchmakingScanButtonText.color = Color.red;
            }
        }

        /// <summary>
        /// Counts down from 30 seconds in the middle text after an initial half-second pause. The
        /// shown value is the floor of the remaining time, so 29.7 reads as 29. If the count
        /// reaches zero while searchTimerStarted is still set, it returns to the main scene.
        /// ResetMatchmakingUI clears that flag, which ends the loop without the scene change.
        /// </summary>
        public IEnumerator MatchMakingTimer()
        {
            float timer = 30.0f;
            searchTimerStarted = true;

            matchmakingMiddleScreenText.text = Mathf.FloorToInt(timer).ToString();

            yield return new WaitForSeconds(0.5f);

            while (timer > 0 && searchTimerStarted)
            {
                matchmakingMiddleScreenText.text = Mathf.FloorToInt(timer).ToString();
                // Each pass subtracts the last frame time and then waits about that long, so the
                // count tracks real time roughly frame by frame.
                timer -= Time.deltaTime;
                yield return new WaitForSeconds(Time.deltaTime);
            }

            if (searchTimerStarted)
            {
                matchmakingMiddleScreenText.text = "0";
                gameManager.GoToScene("MainScene");
            }
        }



        /*
         * 
         *  B A T T L E   U I
         * 
         */
        public void CreateRooms(ShipEntity shipEntity, Ship.ShipDelegate del)
        {
            RoomManager.RoomButtonClickDelegate roomEvent = new RoomManager.RoomButtonClickDelegate(RoomMouseEvent);
            SingletonManager<RoomManager>.Instance.CreateRooms(shipEntity, del, roomEvent, null);
        }

        /// <summary>
        /// Starts the coroutine that keeps a line stretched from the origin object to the pointer
        /// until the left button is released.
        /// </summary>
        public void AttachLineToMouse(GameObject line, GameObject origin, GameObject ship, bool destroy = false)
        {
            StartCoroutine(AttachLineToMouseCoroutine(line, origin, ship, destroy));
        }

        /// <summary>
        /// Takes over the pointer for a line drag. The controller's own mouse handling is told to
        /// ignore input, and mouseAttached lets the view-ship buttons react on hover. Each frame
        /// the start point is recomputed from the origin and ship positions, and the end point is
        /// taken from the mouse tracker.
        /// </summary>
        public IEnumerator AttachLineToMouseCoroutine(GameObject line, GameObject origin, GameObject ship, bool destroy = false)
        {
            gameManager.ignoreMouse = true;
            gameManager.mouseDragging = false;
            mouseAttached = true;

            UnityEngine.UI.Extensions.UILineRenderer lineRenderer = line.GetComponent<UnityEngine.UI.Extensions.UILineRenderer>();

            // The loop also ends if the origin object is destroyed mid-drag, for example when the
            // crew member is removed.
            while (!Input.GetMouseButtonUp(0)
                    && origin != null)
            {
				// The origin's local position plus its ship's local position, plus its rect
				// centre, puts the line start at the middle of the origin in the line's coordinate
				// space.
				Vector2 originPos = origin.transform.localPosition + ship.transform.localPosition;
				originPos += origin.GetComponent<RectTransform>().rect.center;
				lineRenderer.Points[0] = new Vector2(originPos.x, originPos.y);
				Vector3 mousePos = gameManager.mouseTracker.transform.localPosition;
                lineRenderer.Points[1] = new Vector2(mousePos.x, mousePos.y);

				// Marking the vertices dirty makes the line renderer rebuild its mesh with the new
				// endpoints this frame.
				lineRenderer.SetVerticesDirty();

                yield return null;
            }

            gameManager.ignoreMouse = true;
            mouseAttached = false;
            // Lines created for crew drags are passed with destroy set, so they vanish once the
            // button is released.
            if (destroy)
            {
                Destroy(line);
            }
        }

        /// <summary>
        /// Handles pointer events raised on a crew member. Hover sets enteredCrew and enteredRoom
        /// for every crew member. The drag and click actions run only when the crew member is
        /// touchable.
        /// </summary>
        public void CrewMouseEvent(GameObject crew, EventTriggerType type, PointerEventData data)
        {
            CharacterEntity characterEntity = crew.GetComponent<CharacterEntity>();
            if (characterEntity.touchAble)
            {
                switch (type)
                {
                    case EventTriggerType.PointerEnter:
                        enteredCrew = crew;
                        // Hovering a crew member also counts as hovering the room it stands in, so
                        // a drag that ends on a crew member targets that room.
                        enteredRoom = characterEntity.CurrentRoom.gameObject;
                        break;
                    case EventTriggerType.PointerExit:
                        enteredCrew = null;
                        break;
                    case EventTriggerType.BeginDrag:
                        // Begin drag spawns a targeting line under the selection layer, named
                        // after the crew member. It follows the pointer and is destroyed on
                        // release.
                        GameObject line = Instantiate(SingletonManager<BattleManager>.Instance.linePrefab, selectionLayer.transform);
                        line.name = crew.name + "TargetingLine";
                        line.transform.localScale = Vector3.one;
                        line.transform.localPosition = Vector3.zero;
                        AttachLineToMouse(line, crew, characterEntity.currentShip.gameObject, true);
                        break;
                    case EventTriggerType.EndDrag:
                        // A move order is issued only for crew owned by the attacking ship's
                        // owner, only when a different room is under the pointer, and only when
                        // that room has more than one cell (Rows times Columns above 1).
                        if (characterEntity.OwnerId == gameManager.attackingShipEntity.OwnerId)
                        {
                            if (enteredRoom != null && enteredRoom != characterEntity.CurrentRoom.gameObject)
                            {
                                RoomEntity entering = enteredRoom.GetComponent<RoomEntity>();
                                if (entering.room.RoomDesign.Rows * entering.room.RoomDesign.Columns > 1)
                                {
                                    SingletonManager<SoundManager>.Instance.PlaySound(characterEntity.Character.CharacterDesign.ActionSoundFileId, crew.transform.position);
                                    // The move becomes a SetTarget command queued with the battle
                                    // manager rather than a direct move. The target room then
                                    // blinks 5 times at half-second intervals as feedback.
                                    SingletonManager<BattleManager>.Instance.AddCommand(characterEntity, entering, BattleCommandType.SetTarget);
                                    entering.AnimateBlink(5, 0.5f);
                                }
                            }
                        }
                        break;
                    case EventTriggerType.PointerClick:
                        Debug.LogWarning("Crew Clicked");
                        // A click triggers the crew member's special power, but only while the
                        // battle is running and only for crew of the attacking ship's owner.
                        if (SingletonManager<BattleManager>.Instance.battleRunning && characterEntity.OwnerId == gameManager.attackingShipEntity.OwnerId)
                        {
                            characterEntity.SuperPowerPressed();
                        }
                        break;
                }
            }
            else
            {
                if (type == EventTriggerType.PointerEnter)
                {
                    enteredCrew = crew;
                    enteredRoom = characterEntity.CurrentRoom.gameObject;
                }
                else if (type == EventTriggerType.PointerExit)
                {
                    enteredCrew = null;
                }
            }
        }

        /// <summary>
        /// Room pointer callback registered through CreateRooms. It only tracks which room is under
        /// the pointer; clicks on rooms are ignored.
        /// </summary>
        public void RoomMouseEvent(GameObject room, EventTriggerType type, PointerEventData data)
        {
            switch (type)
            {
                case EventTriggerType.PointerEnter:
                    enteredRoom = room;
                    break;
                case EventTriggerType.PointerExit:
                    enteredRoom = null;
                    break;
                case EventTriggerType.PointerClick:
                    break;
            }
        }

        /// <summary>
        /// Clears both hover fields when the pointer leaves a ship, so a drag released over empty
        /// space targets nothing.
        /// </summary>
        public void ShipMouseExitEvent()
        {
            enteredCrew = null;
            enteredRoom = null;
        }


        /*
         * 
         *  A S S E T   P A C K   C R E A T I O N
         * 
         */

        public void DownloadAssetFiles(Stack requiredStack, SimpleManager.GenericDelegate finishDel)
        {
            fileProgressDictionary = new Dictionary<string, int>();
            loadingText.text = "0%";

            requiredDownload = requiredStack.Count;
            if (requiredDownload > 0)
            {
                loadingPanel.SetActive(true);
                matchmakingCancelButton.GetComponent<Button>().interactable = false;

                // The loading coroutine is started before the downloads begin, so the failure
                // callback always has a handle to stop.
                loadingCoroutine = StartCoroutine(AnimateLoadingText(finishDel));

                AssetFileManager.DownloadAssetsDelegate assetEvent = new AssetFileManager.DownloadAssetsDelegate(AssetFilesDownloaded);
                // Requests the downloads with a limit value of 10. Progress for each file comes
                // back through AssetFilesDownloaded.
                SingletonManager<AssetFileManager>.Instance.downloadAssets(requiredStack, assetEvent, 10);
            }
            else
            {
                finishDel();
            }
        }

        /// <summary>
        /// Per-file progress callback. On failure it stops the loading animation, hides the panel
        /// and re-enables cancel, and finishDel is not called. On success it records or overwrites
        /// the file's latest progress value.
        /// </summary>
        public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, Action failAction = null)
        {
            if (!success)
            {
                StopCoroutine(loadingCoroutine);
                loadingPanel.SetActive(false);
                matchmakingCancelButton.GetComponent<Button>().interactable = true;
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
        /// Polls the summed per-file progress every fixed update and shows the average as a
        /// percentage. It finishes once the sum reaches 100 per file. For 4 files with progress
        /// values summing to 250, it shows 250/4 = 62% using integer division, and it keeps looping
        /// because 250/100 = 2 is below 4. After the loop it saves the downloaded-file list, waits
        /// one frame, hides the panel and calls the completion delegate.
        /// </summary>
        public IEnumerator AnimateLoadingText(SimpleManager.GenericDelegate del)
        {
            loadingPanel.SetActive(true);

            int progress = 0;
            while (progress / 100 < requiredDownload)
            {
                progress = 0;
                foreach (KeyValuePair<string, int> entry in fileProgressDictionary)
                {
                    progress += entry.Value;
                }

                loadingText.text = progress / requiredDownload + "%";

                yield return new WaitForFixedUpdate();
            }
            loadingText.text = "100%";
            SingletonManager<AssetFileManager>.Instance.SaveXml("DownloadedFiles.txt", SingletonManager<FileManager>.Instance.fileXML);

            yield return null;

            loadingPanel.SetActive(false);

            if (del != null)
            {
                del();
            }
        }

        /// <summary>
        /// Pays 2 credits locally to reveal the target's interior. The scan request goes to the
        /// ship manager, the interior canvas is made fully visible, and the exterior fades away in
        /// ScanAnimation. The scan button is disabled afterwards, and its label turns red when
        /// fewer than 2 credits remain.
        /// </summary>
        public void ScanEnemyShip()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            gameManager.defendingShipEntity.shipInterior.GetComponent<CanvasGroup>().alpha = 1;
            SingletonManager<ShipManager>.Instance.ScanShip(gameManager.defendingShipEntity.ship.UserId);

            SingletonManager<UserManager>.Instance.user.Credits -= 2;
            matchmakingScanButton.GetComponent<Button>().interactable = false;

            if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
            {
                matchmakingScanButtonText.color = Color.white;
            }
            else
            {
                matchmakingScanButtonText.color = Color.red;
            }

            ScanAnimation();
        }


        /// <summary>
        /// Plays the scan sweep: the effect starts at full size and squeezes horizontally to 1%
        /// width over 0.5 s. The enemy exterior fades to 0 over the same time, and the effect
        /// deactivates itself after 0.6 s, just after both tweens end.
        /// </summary>
        public void ScanAnimation()
        {
            scanEffect.transform.localScale = Vector3.one;
            scanEffect.SetActive(true);
            sharedManager.ScaleToAction(null, scanEffect, new Vector3(0.01f, 1, 1), 0.5f, "linear");
            sharedManager.FadePanel(gameManager.defendingShipEntity.shipExterior, 0, 0.5f, false, 0, false);
            sharedManager.DelayDeactivate(scanEffect, 0.6f);
        }

        /// <summary>
        /// Returns the matchmaking panel to its searching state. It locks every action button,
        /// hides the target and reward panels, and stops the countdown by clearing
        /// searchTimerStarted.
        /// </summary>
        public void ResetMatchmakingUI()
        {
            matchmakingStartBattleButton.GetComponent<Button>().interactable = false;
            matchmakingKeepLookingButton.GetComponent<Button>().interactable = false;
            matchmakingDebugButton.GetComponent<Button>().interactable = false;
            matchmakingScanButton.GetComponent<Button>().interactable = false;
            matchmakingPotentialResourceRewardsPanel.SetActive(false);
            matchmakingTargetInfoPanel.SetActive(false);

            searchTimerStarted = false;
            StopCoroutine(MatchMakingTimer());
            matchmakingMiddleScreenText.text = string.Empty;
        }

        /// <summary>
        /// Keep-looking handler. It resets the panel, fades and shrinks the current target to
        /// nothing over one second, and only after that second starts a new search, so the old ship
        /// is still present while the animation runs.
        /// </summary>
        public void SearchForAnotherEnemy()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            ResetMatchmakingUI();
            sharedManager.FadePanel(gameManager.defendingShipEntity.gameObject, 0, 1.0f, false, 0, true);

            iTween.ScaleTo(gameManager.defendingShipEntity.gameObject, iTween.Hash("scale", Vector3.zero, "time", 1.0f, "easeType", "linear"));

            Singleton<SharedManager>.Instance.DelayAction(() =>
            {
                StartEnemySearch();
            }, 1);
        }

        /// <summary>
        /// Shows the searching text, removes the current target ship and asks the scene controller
        /// to find another opponent.
        /// </summary>
        public void StartEnemySearch()
        {
            matchmakingMiddleScreenText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SEARCHING");
            RemoveEnemyShip();

            gameManager.StartEnemySearch();

        }

        /// <summary>
        /// Destroys the defending ship's object and clears its ship data. Unity defers Destroy to
        /// the end of the frame, so the component is still reachable when its ship field is set to
        /// null.
        /// </summary>
        public void RemoveEnemyShip()
        {
            Destroy(gameManager.defendingShipEntity.gameObject);
            gameManager.defendingShipEntity.ship = null;
        }

        /// <summary>
        /// Start-battle handler. It resets and fades out the matchmaking layer. A live battle is
        /// first accepted by the server and begins in BattleAccepted. A replay begins at once, with
        /// the escape button relabelled BACK, player controls disabled and the replay controls
        /// shown.
        /// </summary>
        public void AttackEnemyShip()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            ResetMatchmakingUI();

            sharedManager.FadePanel(matchmakingUILayer, 0, 0.5f, false, 0, true);

            if (!(SingletonManager<BattleManager>.Instance.currentBattle.isReplay))
            {
                replayOptionsPanel.SetActive(false);

                SimpleManager.DownloadDelegate del = new SimpleManager.DownloadDelegate(BattleAccepted);
                // Passed to the battle manager together with the accept request; it returns to the
                // main scene without the warp animation.
                Action action = () =>
                {
                    MainSceneController.noWarpAnimation = true;
                    gameManager.GoToScene("MainScene");
                };
                SingletonManager<BattleManager>.Instance.AcceptBattle(del, SingletonManager<BattleManager>.Instance.currentBattle.BattleId, action);
            }
            else
            {
                escapeChanceText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("BACK");
                DisableBattleControls();

                replayOptionsPanel.SetActive(true);
                gameManager.InitializeBattle();
            }

        }

        /// <summary>
        /// Makes the weapons panel and the ship viewport ignore all input by turning off both
        /// interactable and raycast blocking on their canvas groups.
        /// </summary>
        public void DisableBattleControls()
        {
            weaponsPanel.GetComponent<CanvasGroup>().interactable = false;
            gameManager.viewPort.GetComponent<CanvasGroup>().interactable = false;
            weaponsPanel.GetComponent<CanvasGroup>().blocksRaycasts = false;
            gameManager.viewPort.GetComponent<CanvasGroup>().blocksRaycasts = false;
        }

        /// <summary>
        /// Server reply to the accept request. On success the battle is pushed onto the battle
        /// stack and the controller initializes the battle. On failure the server message is shown,
        /// and failAction runs when the error panel is closed.
        /// </summary>
        public void BattleAccepted(string url, string message, bool success, Action failAction = null)
        {
            if (success)
            {
                SingletonManager<BattleManager>.Instance.battleStack.Push(SingletonManager<BattleManager>.Instance.currentBattle);
                gameManager.InitializeBattle();
            }
            else
            {
				ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), message, failAction);
            }
        }

        /// <summary>
        /// Fades in the battle layer after a half-second delay, then fills it from the ship
        /// entities. The weapon controls are hidden for a defence challenge, when there is no
        /// player ship, or when the UI ship is not the player's ship. Outside challenges the energy
        /// bar is hidden as well.
        /// </summary>
        public void ShowBattleUI()
        {
            sharedManager.FadePanel(battleUILayer, 1f, 0.5f, true, 0.5f, true);
            InitializeBattleUI();

            if ((SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign != null
             && SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign.ChallengeType == ChallengeType.Defence)
			|| (SingletonManager<ShipManager>.Instance.playerShip == null || uiShipEntity.ship.ShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId))
            {
                SetCanvasGroupState(weaponsPanel, false);
                SetCanvasGroupState(weaponsPageButtonsPanel, false);
                if (SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign == null)
                {
                    SetCanvasGroupState(energyBarFrame, false);
                }
            }

            // The start banner is invoked by name after 0.5 s, matching the fade delay above;
            // renaming AnimateStartImages would silently skip it.
            Invoke("AnimateStartImages", 0.5f);
        }

        /// <summary>
        /// Plays the alarm and battle music, then animates the start banner. The panel scales down
        /// from 3x over 1.5 s. After that delay the inner and outer images grow to 1.5x and 2x
        /// while fading out, with the inner fade starting half a second later than the outer.
        /// </summary>
        public void AnimateStartImages()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("alarm.ogg");
            SingletonManager<SoundManager>.Instance.PlayMusic("Battle");
            battleStartPanel.SetActive(true);
            iTween.ScaleFrom(battleStartPanel, new Vector3(3f, 3f, 1f), 1.5f);
            iTween.ScaleTo(battleStartImageInner, iTween.Hash("scale", new Vector3(1.5f, 1.5f, 1), "time", 1.0f, "delay", 1.5f));
            iTween.ScaleTo(battleStartImageOuter, iTween.Hash("scale", new Vector3(2.0f, 2.0f, 1), "time", 1.0f, "delay", 1.5f));
            sharedManager.FadeImage(battleStartImageInner, 0, 1, false, 2f, true);
            sharedManager.FadeImage(battleStartImageOuter, 0, 1, false, 1.5f, true);
        }

        /// <summary>
        /// Picks uiShipEntity, then fills the names, alliances, clock, status bars, escape chance
        /// and weapon slots. The defending ship becomes the UI ship only when it is the player's
        /// own ship; in every other case the attacking ship is used.
        /// </summary>
        public void InitializeBattleUI()
        {
			if (SingletonManager<ShipManager>.Instance.playerShip != null && gameManager.defendingShipEntity.ship.ShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
            {
                uiShipEntity = gameManager.defendingShipEntity;
            }
            else
            {
                uiShipEntity = gameManager.attackingShipEntity;
            }

            // The time limit divided by the frame size is truncated to an int, and
            // UpdateBattleTime shows that whole number as minutes and seconds.
            UpdateBattleTime((int)(SingletonManager<BattleManager>.Instance.currentBattle.timeLimit / BattleManager.FRAME_SIZE));

            // The left-hand name and status always describe the attacking ship, even when the UI
            // ship is the defender.
            playerNameText.text = gameManager.attackingShipEntity.ship.ShipName;

            if (gameManager.attackingShipEntity.ship.AllianceId != 0 && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                playerAllianceNameText.text = gameManager.attackingShipEntity.ship.AllianceName;
                sharedManager.SetImageWithUnitySprite(playerAllianceIcon.GetComponent<Image>(), gameManager.attackingShipEntity.ship.AllianceSprite, true, Image.Type.Simple);
            }
            else
            {
                playerAllianceIcon.SetActive(false);
            }

            enemyNameText.text = gameManager.defendingShipEntity.ship.ShipName;
            if (gameManager.defendingShipEntity.ship.AllianceId != 0 && !SingletonManager<Configuration>.Instance.ShouldHideEnglish)
            {
                enemyAllianceNameText.text = gameManager.defendingShipEntity.ship.AllianceName;
                sharedManager.SetImageWithUnitySprite(enemyAllianceIcon.GetComponent<Image>(), gameManager.defendingShipEntity.ship.AllianceSprite, true, Image.Type.Simple);
            }
            else
            {
                enemyAllianceIcon.SetActive(false);

            }
            enemyNameText.text = gameManager.defendingShipEntity.ship.ShipName;

            currentWeaponPage = 0;
            // Last page index. For 9 rooms and 7 slots, ceil(9/7) - 1 = 1, so there are two pages;
            // 7 rooms gives 0; no rooms gives -1, which ChangeWeaponPage clamps back to 0.
            maxWeaponPage = Mathf.CeilToInt((float)gameManager.attackingShipEntity.battleRooms.Count / weaponPanel.Length) - 1;
            UpdateViewButtons();
            InitializePlayerStatusUI();
            InitializeEnemyStatusUI();
            UpdateEscapeProbability();
            UpdateWeaponsUI(true);
        }

        /// <summary>
        /// Toggles interactivity of the whole battle layer at once through its canvas group; its
        /// visibility is left unchanged.
        /// </summary>
        public void SetBattleButtonsState(bool state)
        {
            battleUILayer.GetComponent<CanvasGroup>().interactable = state;
        }

        public void UpdateViewButtons()
        {
            if (viewingPlayerShip)
            {
                viewPlayerShipButton.SetActive(false);
                viewEnemyShipButton.SetActive(true);
            }
            else
            {
                viewPlayerShipButton.SetActive(true);
                viewEnemyShipButton.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the attacking ship's shield and HP bars and the UI ship's energy bar from their
        /// maxima, destroying the previous clones first. HP and shield get one segment per 100
        /// points, rounded up, and energy gets one segment per power unit. It finishes by drawing
        /// the current values.
        /// </summary>
        public void InitializePlayerStatusUI()
        {
            float hp = (float)gameManager.attackingShipEntity.MaxHp;
            float shield = (float)gameManager.attackingShipEntity.MaxShield;
            int power = uiShipEntity.MaxPower;

            // ToArray iterates over a copy of the list, and the lists are cleared only after every
            // old clone has been destroyed.
            foreach (GameObject child in playerShieldBars.ToArray())
            {
                Destroy(child);
            }
            foreach (GameObject child in playerHPBars.ToArray())
            {
                Destroy(child);
            }
            foreach (GameObject child in energyBars.ToArray())
            {
                Destroy(child);
            }
            playerShieldBars.Clear();
            playerHPBars.Clear();
            energyBars.Clear();

            {
                float barWidth = 0;
                // A ship with no shield hides the shield panel and gets no shield segments.
                if (shield > 0)
                {
                    // Example: a 350 maximum gives ceil(3.5) = 4 segments. In a 200-wide frame,
                    // each segment is (200 - 2 - 3) / 4 = 48.75 wide, leaving a 1-unit gap between
                    // neighbours and 2 units for the border.
                    int numBars = Mathf.CeilToInt(shield / 100);
                    playerShieldPanel.SetActive(true);
                    Rect shieldFrameRect = playerShieldBarFrame.GetComponent<RectTransform>().rect;
                    barWidth = (shieldFrameRect.width - 2 - (numBars - 1)) / numBars;
                    for (int i = 0; i < numBars; i++)
                    {
                        GameObject bar = Instantiate(prefab, playerShieldBarContainer.transform);
                        bar.transform.localScale = Vector3.one;
                        bar.transform.localPosition = Vector3.zero;
                        bar.name = "ShieldBar" + i;
                        sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), shieldBarSprite, true, Image.Type.Simple);
                        bar.AddComponent<LayoutElement>();
                        bar.GetComponent<LayoutElement>().preferredWidth = barWidth;
                        playerShieldBars.Add(bar);
                    }
                }
                else
                {
                    playerShieldPanel.SetActive(false);
                }

                {
                    // The HP bar has no zero guard. With MaxHp of 0, numBars is 0, the width
                    // formula divides by zero and no segments are created.
                    int numBars = Mathf.CeilToInt(hp / 100);
                    Rect hpFrameRect = playerHPBarFrame.GetComponent<RectTransform>().rect;
                    barWidth = (hpFrameRect.width - 2 - (numBars - 1)) / numBars;
                    for (int i = 0; i < numBars; i++)
                    {
                        GameObject bar = Instantiate(prefab, playerHPBarContainer.transform);
                        bar.transform.localScale = Vector3.one;
                        bar.transform.localPosition = Vector3.zero;
                        bar.name = "HPBar" + i;
                        sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), hpBarSprite, true, Image.Type.Simple);
                        bar.AddComponent<LayoutElement>();
                        bar.GetComponent<LayoutElement>().preferredWidth = barWidth;
                        playerHPBars.Add(bar);
                    }

                    {
                        // Segment height is the frame height minus 15, minus a 1-unit gap between
                        // neighbours, shared over the power units.
                        float barHeight = (energyBarFrame.GetComponent<RectTransform>().rect.height - 15 - (power - 1)) / power;
                        for (int i = 0; i < power; i++)
                        {
                            GameObject bar = Instantiate(prefab, energyBarFrame.transform);
                            bar.transform.localScale = Vector3.one;
                            bar.transform.localPosition = Vector3.zero;
                            bar.name = "EnergyBar" + i;
                            sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), shipEnergyBarSprite, true, Image.Type.Simple);
                            bar.AddComponent<LayoutElement>();
                            bar.GetComponent<LayoutElement>().preferredHeight = barHeight;
                            // Each new segment is moved to the front of the sibling order, so
                            // segment 0 ends up as the last child in the layout.
                            bar.transform.SetAsFirstSibling();
                            energyBars.Add(bar);
                        }

                        UpdatePlayerStatusUI();

                    }
                }
            }
        }

        /// <summary>
        /// Enemy counterpart of InitializePlayerStatusUI. It builds the defending ship's shield and
        /// HP segments, one per 100 points rounded up, using the same width formula. It has no
        /// energy bar.
        /// </summary>
        public void InitializeEnemyStatusUI()
        {
            float hp = (float)gameManager.defendingShipEntity.MaxHp;
            float shield = (float)gameManager.defendingShipEntity.MaxShield;

            foreach (GameObject child in enemyShieldBars.ToArray())
            {
                Destroy(child);
            }
            foreach (GameObject child in enemyHPBars.ToArray())
            {
                Destroy(child);
            }
            enemyShieldBars.Clear();
            enemyHPBars.Clear();

            {
                float barWidth = 0;
                if (shield > 0)
                {
                    int numBars = Mathf.CeilToInt(shield / 100);
                    enemyShieldPanel.SetActive(true);
                    Rect shieldFrameRect = enemyShieldBarFrame.GetComponent<RectTransform>().rect;
                    barWidth = (shieldFrameRect.width - 2 - (numBars - 1)) / numBars;
                    for (int i = 0; i < numBars; i++)
                    {
                        GameObject bar = Instantiate(prefab, enemyShieldBarContainer.transform);
                        bar.transform.localScale = Vector3.one;
                        bar.transform.localPosition = Vector3.zero;
                        bar.name = "ShieldBar" + i;
                        sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), shieldBarSprite, true, Image.Type.Simple);
                        bar.AddComponent<LayoutElement>();
                        bar.GetComponent<LayoutElement>().preferredWidth = barWidth;
                        enemyShieldBars.Add(bar);
                    }
                }
                else
                {
                    enemyShieldPanel.SetActive(false);
                }

                {
                    int numBars = Mathf.CeilToInt(hp / 100);
                    barWidth = (enemyHPBarFrame.GetComponent<RectTransform>().rect.width - 2 - (numBars - 1)) / numBars;
                    for (int i = 0; i < numBars; i++)
                    {
                        GameObject bar = Instantiate(prefab, enemyHPBarContainer.transform);
                        bar.transform.localScale = Vector3.one;
                        bar.transform.localPosition = Vector3.zero;
                        bar.name = "HPBar" + i;
                        sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), hpBarSprite, true, Image.Type.Simple);
                        bar.AddComponent<LayoutElement>();
                        bar.GetComponent<LayoutElement>().preferredWidth = barWidth;
                        enemyHPBars.Add(bar);
                    }

                    UpdateEnemyStatusUI();
                }
            }
        }

        /// <summary>
        /// Redraws the attacking ship's bars from its current HP and shield, measured in 100-point
        /// segments. Segments up to the partly filled one are active, and that last segment's alpha
        /// holds the fraction. Example: 350 HP gives 3.5, so segments 0 to 3 show, with segment 3
        /// at alpha 0.5. 300 HP gives 3.0, so segments 0 to 2 show at full alpha. 0 HP gives index
        /// -1 and hides all of them.
        /// </summary>
        public void UpdatePlayerStatusUI()
        {
            float hp = (float)(gameManager.attackingShipEntity.Hp / 100d);
            float shield = (float)(gameManager.attackingShipEntity.shield / 100d);

            int id = Mathf.CeilToInt(hp) - 1;
            for (int i = 0; i < playerHPBars.Count; i++)
            {
                if (i <= id)
                {
                    playerHPBars[i].SetActive(true);
                }
                else
                {
                    playerHPBars[i].SetActive(false);
                }

                if (i == id)
                {
                    Color alpha = playerHPBars[i].GetComponent<Image>().color;
                    alpha.a = hp - id;
                    playerHPBars[i].GetComponent<Image>().color = alpha;
                }
                else
                {
                    // Every segment except the partial one is reset to opaque white, which undoes
                    // a fraction set on an earlier redraw when the partial index moves.
                    playerHPBars[i].GetComponent<Image>().color = Color.white;

                }
            }

            // The label shows the value in segments rounded to one decimal, so 350 HP reads as
            // "HP: 3.5".
            playerHPText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP") + ": " + (Math.Round(hp, 1));

            id = Mathf.CeilToInt(shield) - 1;
            for (int i = 0; i < playerShieldBars.Count; i++)
            {
                if (i <= id)
                {
                    playerShieldBars[i].SetActive(true);
                }
                else
                {
                    playerShieldBars[i].SetActive(false);
                }

                if (i == id)
                {
                    Color alpha = playerShieldBars[i].GetComponent<Image>().color;
                    alpha.a = shield - id;
                    playerShieldBars[i].GetComponent<Image>().color = alpha;
                }
                else
                {
                    playerShieldBars[i].GetComponent<Image>().color = Color.white;
                }
            }

            playerShieldText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHIELD") + ": " + (Math.Round(shield, 1));
        }

        /// <summary>
        /// Same segment logic as UpdatePlayerStatusUI, applied to the defending ship's HP and
        /// shield bars and labels.
        /// </summary>
        public void UpdateEnemyStatusUI()
        {
            float hp = (float)(gameManager.defendingShipEntity.Hp / 100d);
            float shield = (float)(gameManager.defendingShipEntity.shield / 100d);

            int id = Mathf.CeilToInt(hp) - 1;
            for (int i = 0; i < enemyHPBars.Count; i++)
            {
                if (i <= id)
                {
                    enemyHPBars[i].SetActive(true);
                }
                else
                {
                    enemyHPBars[i].SetActive(false);
                }

                if (i == id)
                {
                    Color alpha = enemyHPBars[i].GetComponent<Image>().color;
                    alpha.a = hp - id;
                    enemyHPBars[i].GetComponent<Image>().color = alpha;
                }
                else
                {
                    enemyHPBars[i].GetComponent<Image>().color = Color.white;
                }
            }

            enemyHPText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP") + ": " + (Math.Round(hp, 1));

            id = Mathf.CeilToInt(shield) - 1;
            for (int i = 0; i < enemyShieldBars.Count; i++)
            {
                if (i <= id)
                {
                    enemyShieldBars[i].SetActive(true);
                }
                else
                {
                    enemyShieldBars[i].SetActive(false);
                }

                if (i == id)
                {
                    Color alpha = enemyShieldBars[i].GetComponent<Image>().color;
                    alpha.a = shield - id;
                    enemyShieldBars[i].GetComponent<Image>().color = alpha;
                }
                else
                {
                    enemyShieldBars[i].GetComponent<Image>().color = Color.white;
                }
            }

            enemyShieldText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHIELD") + ": " + (Math.Round(shield, 1));
        }

        /// <summary>
        /// Shows the aim button for a direct-fire weapon slot and the missile button for
        /// launcher-style slots. Passing false for both hides both.
        /// </summary>
        public void UpdateWeaponButtons(int index, bool normal, bool missile)
        {
            weaponPanel[index].GetComponent<WeaponUI>().aimButton.SetActive(normal);
            weaponPanel[index].GetComponent<WeaponUI>().missileButton.SetActive(missile);
        }

        /// <summary>
        /// Redraws the weapon slots for the current page. With init set, it first clears and
        /// rebuilds every slot's power cells and runs the first-time tutorial wiring. Each slot
        /// holding a room gets its logo, progress fill, buttons, ammo and power display; slots
        /// without a room are hidden through their canvas group.
        /// </summary>
        public void UpdateWeaponsUI(bool init = false)
        {
            if (maxWeaponPage > 0)
            {
                // The up and down page arrows appear only when there is more than one page, and
                // only in a direction that has another page.
                weaponsPageUp.SetActive(currentWeaponPage > 0);
                weaponsPageDown.SetActive(currentWeaponPage < maxWeaponPage);
            }
            else
            {
                weaponsPageDown.SetActive(false);
                weaponsPageUp.SetActive(false);
            }

            // Rooms per page. When the ship has fewer rooms than slots, this is the room count.
            int count = Mathf.Min(uiShipEntity.battleRooms.Count, weaponPanel.Length);

            if (init)
            {
                for (int i = 0; i < weaponPanel.Length; i++)
                {
                    sharedManager.DestroyAllChildObjects(weaponPanel[i].GetComponent<WeaponUI>().powerControlBarCell.transform);
                    weaponPanel[i].GetComponent<WeaponUI>().powerControlBars = new List<GameObject>();
                    weaponPanel[i].GetComponent<WeaponUI>().SetColor(Color.white);
                }
            }

            for (int i = 0; i < weaponPanel.Length; i++)
            {
                // Example with 9 rooms, 7 slots and page 1: count is 7, so slots 0 to 6 map to
                // rooms 7 to 13. Only rooms 7 and 8 exist, so slots 2 to 6 are hidden.
                int index = i + currentWeaponPage * count;
                if (i < count && index < uiShipEntity.battleRooms.Count)
                {
                    weaponPanel[i].SetActive(true);
                    SetCanvasGroupState(weaponPanel[i], true);
                    weaponPanel[i].name = "Weapon0" + i + ":" + index + " - " + uiShipEntity.battleRooms[index].name;
                    sharedManager.SetImageWithUnitySprite(weaponPanel[i].GetComponent<WeaponUI>().powerControlIcon.GetComponent<Image>(), spriteManager.GetSpriteById(uiShipEntity.battleRooms[index].room.RoomDesign.LogoSpriteId), true, Image.Type.Simple);
                    weaponPanel[i].GetComponent<WeaponUI>().powerControlIconFill.GetComponent<Image>().fillAmount = (float)uiShipEntity.battleRooms[index].room.Progress;

                    // Missile, android and craft rooms fire through the missile button; other
                    // rooms with a missile design use the aim button; the rest get neither.
                    if (uiShipEntity.battleRooms[index].room.RoomDesign.ManufactureType == ItemType.Missile
                        || uiShipEntity.battleRooms[index].room.RoomDesign.ManufactureType == ItemType.Android
                        || uiShipEntity.battleRooms[index].room.RoomDesign.ManufactureType == ItemType.Craft)
                    {
                        UpdateWeaponButtons(i, false, true);
                    }
                    else if (uiShipEntity.battleRooms[index].room.RoomDesign.MissileDesignId != 0)
                    {
                        UpdateWeaponButtons(i, true, false);
                    }
                    else
                    {
                        UpdateWeaponButtons(i, false, false);
                    }

                    UpdateMissileAmmo(i);

                    if (init)
                    {
                        if (TutorialManager.tutorialing)
                        {
                            // During the tutorial the aim button's first tutorial marker gets the
                            // defender's first room as an extra reference.
                            TutorialObject[] obj = weaponPanel[i].GetComponent<WeaponUI>().aimButton.GetComponentsInChildren<TutorialObject>();
                            if (obj.Length > 0)
                            {
                                TutorialObject weaponTutorial = obj[0];
                                if (weaponTutorial)
                                {
                                    RoomEntity room = gameManager.defendingShipEntity.roomEntities[0];
                                    weaponTutorial.references.Add(room.gameObject);
                                }
                            }
                        }

                        GameObject battery = weaponPanel[i].GetComponent<WeaponUI>().powerControlBarCell;
                        // One power cell per 100 of the room's Hp, rounded down. For example, Hp
                        // 350 gives 3 cells, each (height - 2 - 4) / 3 tall with 2-unit gaps. The
                        // cells start black until UpdatePowerControlBar recolours them.
                        int numBars = (int)System.Math.Floor(uiShipEntity.battleRooms[index].Hp / 100);
                        float barHeight = (battery.GetComponent<RectTransform>().rect.height - 2 - (numBars - 1) * 2) / numBars;
                        for (int j = 0; j < numBars; j++)
                        {
                            GameObject bar = Instantiate(prefab, battery.transform);
                            bar.transform.localScale = Vector3.one;
                            bar.transform.localPosition = Vector3.zero;
                            bar.name = "PowerBar" + j;
                            sharedManager.SetImageWithUnitySprite(bar.GetComponent<Image>(), weaponEnergyBarSprite, true, Image.Type.Simple);
                            bar.AddComponent<LayoutElement>();
                            bar.GetComponent<LayoutElement>().preferredHeight = barHeight;
                            weaponPanel[i].GetComponent<WeaponUI>().powerControlBars.Add(bar);
                            bar.GetComponent<Image>().color = Color.black;
                        }
                    }

                    UpdatePowerControlBar(i, uiShipEntity.battleRooms[index]);
                }
                else
                {
                    SetCanvasGroupState(weaponPanel[i], false);
                }
            }
        }

        /// <summary>
        /// Shows or hides a panel through its canvas group: alpha, raycast blocking and
        /// interactability are all switched together. The object stays active, so its layout and
        /// references remain in place. It requires a CanvasGroup on the object.
        /// </summary>
        public void SetCanvasGroupState(GameObject canvasObject, bool state)
        {
            if (state)
            {
                canvasObject.GetComponent<CanvasGroup>().alpha = 1;
                canvasObject.GetComponent<CanvasGroup>().blocksRaycasts = true;
                canvasObject.GetComponent<CanvasGroup>().interactable = true;
            }
            else
            {
                canvasObject.GetComponent<CanvasGroup>().alpha = 0;
                canvasObject.GetComponent<CanvasGroup>().blocksRaycasts = false;
                canvasObject.GetComponent<CanvasGroup>().interactable = false;
            }
        }

        /// <summary>
        /// Refreshes a slot's ammo icon, ammo count and charge label from the room on the current
        /// page. Missile, craft and android rooms show their loaded item's art and count, or a
        /// cross with no count when nothing is loaded.
        /// </summary>
        public void UpdateMissileAmmo(int index)
        {
            // Room index for this slot, computed as the slot plus the page times the total slot
            // count.
            int i = index + currentWeaponPage * weaponPanel.Length;

            if (uiShipEntity.battleRooms[i].room.RoomDesign.ManufactureType == ItemType.Missile)
            {
                if (uiShipEntity.battleRooms[i].room.MissileItem != null)
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), uiShipEntity.battleRooms[i].room.MissileDesign.Sprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = uiShipEntity.battleRooms[i].GetAmmoCount().ToString();
                }
                else
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), crossSprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = string.Empty;
                }
            }
            else if (uiShipEntity.battleRooms[i].room.RoomDesign.ManufactureType == ItemType.Craft)
            {
                // The as-casts assume that a craft room's entity is a CarrierRoomEntity and that
                // an android room's entity is an AndroidRoomEntity.
                CarrierRoomEntity carrierRoomEntity = uiShipEntity.battleRooms[i] as CarrierRoomEntity;
                if (carrierRoomEntity.craftItem != null)
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), carrierRoomEntity.craftItem.ItemDesign.CraftDesign.Sprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = uiShipEntity.battleRooms[i].GetAmmoCount().ToString();
                }
                else
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), crossSprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = string.Empty;
                }
            }

            else if (uiShipEntity.battleRooms[i].room.RoomDesign.ManufactureType == ItemType.Android)
            {
                AndroidRoomEntity androidRoomEntity = uiShipEntity.battleRooms[i] as AndroidRoomEntity;
                if (androidRoomEntity.androidItem != null)
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), androidRoomEntity.androidItem.ItemDesign.ImageSprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = uiShipEntity.battleRooms[i].GetAmmoCount().ToString();
                }
                else
                {
                    sharedManager.SetImageWithUnitySprite(weaponPanel[index].GetComponent<WeaponUI>().missileAmmoIcon.GetComponent<Image>(), crossSprite, false);
                    weaponPanel[index].GetComponent<WeaponUI>().missileAmmoText.text = string.Empty;
                }
            }

            // Room capacity, used as the denominator of the charge percentage below.
            int diam = uiShipEntity.battleRooms[i].room.RoomDesign.Capacity;

            // The charge label is shown only for rooms that have a refill cost. For example, 30
            // used out of a capacity of 40 shows ceil(75) = 75%.
            if (uiShipEntity.battleRooms[i].room.RoomDesign.RefillUnitCost > 0)
            {
                weaponPanel[index].GetComponent<WeaponUI>().chargeText.text = Mathf.CeilToInt((float)uiShipEntity.battleRooms[i].room.CapacityUsed / diam * 100) + "%";
            }
            else
            {
                weaponPanel[index].GetComponent<WeaponUI>().chargeText.text = string.Empty;
            }
        }

        /// <summary>
        /// Moves by num pages, clamped between 0 and maxWeaponPage, then rebuilds the slots from
        /// scratch because the power cells differ per room.
        /// </summary>
        public void ChangeWeaponPage(int num)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            currentWeaponPage = Mathf.Max(0, Mathf.Min(currentWeaponPage + num, maxWeaponPage));
            UpdateWeaponsUI(true);
        }

        /// <summary>
        /// Hover handlers on the view buttons. They switch ships only while something is attached
        /// to the pointer, which lets a drag carry the view over to the other ship.
        /// </summary>
        public void ViewPlayerShipButtonEntered()
        {
            if (mouseAttached && !viewingPlayerShip)
            {
                ViewPlayerShip();
            }

        }

        public void ViewEnemyShipButtonEntered()
        {
            if (mouseAttached && viewingPlayerShip)
            {
                ViewEnemyShip();
            }
        }

        /// <summary>
        /// Focuses the camera on the attacking ship over one second and completes tutorial step 13;
        /// ViewEnemyShip does the same for the defender and step 14.
        /// </summary>
        public void ViewPlayerShip()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            viewingPlayerShip = true;
            gameManager.SetFocusTarget(gameManager.attackingShipEntity.gameObject, true, 1.0f);
            SingletonManager<TutorialManager>.Instance.StepComplete(13);
        }

        public void ViewEnemyShip()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            viewingPlayerShip = false;
            gameManager.SetFocusTarget(gameManager.defendingShipEntity.gameObject, true, 1.0f);
            SingletonManager<TutorialManager>.Instance.StepComplete(14);
        }

        /// <summary>
        /// Shows the attacking ship's chance to escape from the defender, as a percentage. Replays
        /// are skipped because their button reads BACK.
        /// </summary>
        public void UpdateEscapeProbability()
        {
           

            if (!(SingletonManager<BattleManager>.Instance.currentBattle.isReplay))
            {
                escapeChanceText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ESCAPE") + ": " + gameManager.attackingShipEntity.GetEscapeProbability(gameManager.defendingShipEntity.ship) + "%";
            }
        }

        /// <summary>
        /// Escape button handler. In a live battle, a positive chance queues the escape at once; a
        /// 0% chance first asks the player to confirm surrendering. In a replay the button stops
        /// the battle and returns to the main scene.
        /// </summary>
        public void AttemptEscape()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

            if (!(SingletonManager<BattleManager>.Instance.currentBattle.isReplay))
            {
                if (gameManager.attackingShipEntity.GetEscapeProbability(gameManager.defendingShipEntity.ship) > 0)
                {
                    ConfirmAttemptEscape();
                }
                else
                {
                    ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No Escape"),
                        SingletonManager<LocalizationManager>.Instance.GetLocalizedText("You have a 0% chance of escaping this battle.") + "\n\n" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Do you wish to surrender?"),
                        () => { ConfirmAttemptEscape(); });
                }
            }
            else
            {
                SingletonManager<BattleManager>.Instance.StopBattle(false);
                gameManager.GoToScene("MainScene");
            }

        }

        /// <summary>
        /// Queues an Escape command for the attacking ship with the battle manager and logs the
        /// frame it was requested on.
        /// </summary>
        public void ConfirmAttemptEscape()
        {
            Debug.LogWarning("Escape request on frame: " + SingletonManager<BattleManager>.Instance.currentFrame);
            SingletonManager<BattleManager>.Instance.AddCommand(gameManager.attackingShipEntity, null, BattleCommandType.Escape);
            SingletonManager<TutorialManager>.Instance.tutorialDrop(TutorialStep.FirstBattleStart);
        }

        /// <summary>
        /// Formats whole seconds as m:ss, so 180 gives "3:00" and 65 gives "1:05".
        /// </summary>
        public void UpdateBattleTime(int time)
        {
			battleTimeLeft.text = string.Format("{0}:{1:00}", time / 60, time % 60);
        }

        /// <summary>
        /// Starts an aim drag from a weapon slot. A copy of the aim icon is placed on the selection
        /// layer with a centred pivot and anchors, so it sits centred under the pointer, and the
        /// slot's own icons are hidden. The clone does not receive raycasts, so rooms beneath it
        /// still get the hover events that set enteredRoom.
        /// </summary>
        public void BeginAimDrag(int index)
        {
            selectedWeapon = index;
            GameObject icon = weaponPanel[index].GetComponent<WeaponUI>().aimIcon;
            GameObject clone = GameObject.Instantiate(icon, selectionLayer.transform);
            clone.GetComponent<RectTransform>().sizeDelta = icon.GetComponent<RectTransform>().sizeDelta;
            clone.GetComponent<RectTransform>().pivot = new Vector2(0.5f, 0.5f);
            clone.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0.5f);
            clone.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 0.5f);
            clone.transform.localScale = icon.transform.localScale;
            clone.transform.localPosition = Vector3.zero;
            clone.GetComponent<Image>().raycastTarget = false;
            dragAimIcon = clone;
            gameManager.ignoreMouse = true;
            gameManager.mouseDragging = false;
            mouseAttached = true;
            icon.SetActive(false);
            weaponPanel[index].GetComponent<WeaponUI>().missileAimIcon.SetActive(false);
            SingletonManager<TutorialManager>.Instance.UpdateFocusObjectOfPhase(clone, 15);
            SingletonManager<TutorialManager>.Instance.SetTutorialPanelAlpha(0.5f);
        }

        /// <summary>
        /// Each drag tick moves the clone to the pointer, or to the first touch when no mouse is
        /// present, converted through the focus camera. The clone's own depth is kept.
        /// </summary>
        public void AimDragging(int index)
        {
            if (gameManager != null && dragAimIcon != null)
            {
                Vector3 clickPos = Input.mousePresent ? gameManager.focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.mousePosition) : gameManager.focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.GetTouch(0).position);
                dragAimIcon.transform.position = new Vector3(clickPos.x, clickPos.y, dragAimIcon.transform.position.z);

            }
        }

        /// <summary>
        /// Ends an aim drag. The pointer's final position is applied, the slot icons are restored
        /// and the clone is destroyed. A room under the pointer that belongs to a ship other than
        /// the player's becomes the weapon's target through a SetTarget command; otherwise the
        /// tutorial's aim step is dropped.
        /// </summary>
        public void StopAimDrag(int index)
        {
            Vector3 clickPos = Input.mousePresent ? gameManager.focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.mousePosition) : gameManager.focusCamera.GetComponent<Camera>().ScreenToWorldPoint(Input.GetTouch(0).position);
            dragAimIcon.transform.position = new Vector3(clickPos.x, clickPos.y, dragAimIcon.transform.position.z);


            selectedWeapon = -1;
            int i = index + currentWeaponPage * weaponPanel.Length;
            weaponPanel[index].GetComponent<WeaponUI>().aimIcon.SetActive(true);
            weaponPanel[index].GetComponent<WeaponUI>().missileAimIcon.SetActive(true);

            // Because rooms on the player's own ship are rejected here, a weapon cannot be aimed
            // at its own ship.
            if (enteredRoom != null && enteredRoom.GetComponent<RoomEntity>().shipEntity.ship.ShipId != SingletonManager<ShipManager>.Instance.playerShip.ShipId)
            {
                RoomEntity defencing = enteredRoom.GetComponent<RoomEntity>();
                defencing.AnimateBlink(5, 0.5f);
                SingletonManager<SoundManager>.Instance.PlaySound("locked.wav");
                // The weapon is looked up in the attacking ship's battle rooms by slot plus page
                // times slot count.
                SingletonManager<BattleManager>.Instance.AddCommand(gameManager.attackingShipEntity.battleRooms[i], defencing, BattleCommandType.SetTarget);
                SingletonManager<TutorialManager>.Instance.StepComplete(15);
            }
            else
            {
                SingletonManager<TutorialManager>.Instance.tutorialDrop(TutorialStep.Aim);
            }
            SingletonManager<TutorialManager>.Instance.SetTutorialPanelAlpha(1);
            gameManager.ignoreMouse = true;
            mouseAttached = false;
            Destroy(dragAimIcon);
        }

        /// <summary>
        /// Makes an object follow the mouse tracker each frame until the left button is released,
        /// optionally destroying it afterwards; it uses the same pointer takeover as line drags.
        /// </summary>
        public void AttachObjectToMouse(GameObject mouseObj, bool destroy = false)
        {
            StartCoroutine(AttachObjectToMouseCoroutine(mouseObj, destroy));
        }

        public IEnumerator AttachObjectToMouseCoroutine(GameObject mouseObj, bool destroy = false)
        {
            gameManager.ignoreMouse = true;
            gameManager.mouseDragging = false;
            mouseAttached = true;

            while (!Input.GetMouseButtonUp(0))
            {
                Vector3 mousePos = gameManager.mouseTracker.transform.position;
                mouseObj.transform.position = new Vector3(mousePos.x, mousePos.y, mouseObj.transform.position.z);
                yield return null;
            }
            gameManager.ignoreMouse = true;
            mouseAttached = false;
            if (destroy)
            {
                Destroy(mouseObj);
            }
        }

        /// <summary>
        /// Recolours a slot's power cells from the room's power and its state. The highest-index
        /// cells show assigned power in white, the next MaxSystemPower cells show in translucent
        /// white, and any lower cells are cleared. Example with 5 cells, 2 assigned and a maximum
        /// of 4: cells 4 and 3 are white, 2 and 1 are translucent, and 0 is clear.
        /// </summary>
        public void UpdatePowerControlBar(int index, RoomEntity roomEntity)
        {
            List<GameObject> battery = weaponPanel[index].GetComponent<WeaponUI>().powerControlBars;

            for (int i = battery.Count - 1; i >= 0; i--)
            {
                if (i < battery.Count - roomEntity.AssignedPower)
                {
                    battery[i].GetComponent<Image>().color = i >= battery.Count - roomEntity.MaxSystemPower ? new Color(1f, 1f, 1f, 0.4f) : Color.clear;
                }
                else
                {
                    battery[i].GetComponent<Image>().color = Color.white;
                }
            }

            WeaponUI weapon = weaponPanel[index].GetComponent<WeaponUI>();
            // A destroyed room turns the slot red and a paused room turns it grey with the disable
            // icon. Both ignore input; otherwise the slot is white and usable.
            if (roomEntity.Hp <= 0)
            {
                weapon.SetColor(Color.red);
                weapon.powerControlDisableIcon.SetActive(false);
                weapon.GetComponent<CanvasGroup>().interactable = false;
                weapon.GetComponent<CanvasGroup>().blocksRaycasts = false;
            }
            else if (roomEntity.pauseCount > 0)
            {
                weapon.SetColor(Color.grey);
                weapon.powerControlDisableIcon.SetActive(true);
                weapon.GetComponent<CanvasGroup>().interactable = false;
                weapon.GetComponent<CanvasGroup>().blocksRaycasts = false;
            }
            else
            {
                weapon.SetColor(Color.white);
                weapon.powerControlDisableIcon.SetActive(false);
                weapon.GetComponent<CanvasGroup>().interactable = true;
                weapon.GetComponent<CanvasGroup>().blocksRaycasts = true;
            }
        }

        /// <summary>
        /// Tints the energy segments. Segments below the available power are white, segments up to
        /// the generated power are translucent, and the rest are cleared. Example with 8 generated
        /// and 5 available: 0 to 4 are white, 5 to 7 are dim, and 8 and above are hidden.
        /// </summary>
        public void UpdateShipPowerUI()
        {
            for (int i = 0; i < energyBars.Count; i++)
            {
                if (i < uiShipEntity.TotalAvailablePower)
                {
                    energyBars[i].GetComponent<Image>().color = Color.white;
                }
                else
                {
                    energyBars[i].GetComponent<Image>().color = i >= uiShipEntity.TotalPowerGenerated ? Color.clear : new Color(1f, 1f, 1f, 0.4f);
                }
            }
        }

        /// <summary>
        /// Starts a power drag on a weapon slot. It records the pointer height and the room's
        /// current power as both the running and the original value, and enlarges the slot's bar
        /// frame 2x for easier dragging.
        /// </summary>
        public void PowerControlBeginDrag(int index)
        {
            gameManager.ignoreMouse = true;
            mouseDragging = true;
            gameManager.mouseDragging = false;
            lastMouseDragPosY = gameManager.mouseTracker.transform.position.y;
            newAssignedPower = gameManager.attackingShipEntity.battleRooms[index + currentWeaponPage * weaponPanel.Length].AssignedPower;
            originalAssignedPower = newAssignedPower;
            iTween.ScaleTo(weaponPanel[index].GetComponent<WeaponUI>().powerControlBarFrame, new Vector3(2f, 2f, 1.0f), 0.5f);
        }

        /// <summary>
        /// Throttled power step. At most once per mouseDragTimeDelay it compares the pointer height
        /// with the last step. Upward adds one unit, capped at the floor of the room's Hp; downward
        /// removes one, floored at 0. Each change is queued as a SetRoomPower command.
        /// </summary>
        public void PowerControlDrag(int index)
        {
            if (mouseDragTimer <= 0)
            {
                StartCoroutine(MouseDragTimer());
                int id = index + currentWeaponPage * weaponPanel.Length;
                Vector3 mousePos = gameManager.mouseTracker.transform.position;
                if (mousePos.y > lastMouseDragPosY)
                {
                    newAssignedPower = (int)Math.Min(Math.Floor(gameManager.attackingShipEntity.battleRooms[id].Hp), newAssignedPower + 1);
                    SingletonManager<BattleManager>.Instance.AddCommand(gameManager.attackingShipEntity.battleRooms[id], null, BattleCommandType.SetRoomPower, newAssignedPower);
                }
                else if (gameManager.mouseTracker.transform.position.y < lastMouseDragPosY)
                {
                    newAssignedPower = Mathf.Max(0, newAssignedPower - 1);
                    SingletonManager<BattleManager>.Instance.AddCommand(gameManager.attackingShipEntity.battleRooms[id], null, BattleCommandType.SetRoomPower, newAssignedPower);
                }

                // The reference height is refreshed on every step taken, so each step depends only
                // on the movement since the previous one.
                lastMouseDragPosY = gameManager.mouseTracker.transform.position.y;
            }
        }

        /// <summary>
        /// Sets mouseDragTimer to the delay and lowers it by the frame time each frame until it
        /// runs out; PowerControlDrag waits for it to reach zero.
        /// </summary>
        public IEnumerator MouseDragTimer()
        {
            mouseDragTimer = mouseDragTimeDelay;
            while (mouseDragTimer > 0)
            {
                yield return null;
                mouseDragTimer -= Time.deltaTime;
            }
        }

        /// <summary>
        /// Ends a power drag. It clears the throttle so the next drag steps at once and shrinks the
        /// frame back. Tutorial steps 16 and 49 complete when power rose over the drag and step 47
        /// when it fell; no net change completes nothing.
        /// </summary>
        public void PowerControlEndDrag(int index)
        {
            gameManager.ignoreMouse = true;
            gameManager.mouseDragging = false;
            mouseDragTimer = 0;
            mouseDragging = false;
            iTween.ScaleTo(weaponPanel[index].GetComponent<WeaponUI>().powerControlBarFrame, new Vector3(1.0f, 1.0f, 1.0f), 0.5f);
            if (newAssignedPower > originalAssignedPower)
            {
                SingletonManager<TutorialManager>.Instance.StepComplete(16);
                SingletonManager<TutorialManager>.Instance.StepComplete(49);
            }
            else if (newAssignedPower < originalAssignedPower)
            {
                SingletonManager<TutorialManager>.Instance.StepComplete(47);
            }
        }

        /// <summary>
        /// Fades out and deactivates only the layers that are currently active, over the given
        /// time.
        /// </summary>
        public void FadeUILayers(float time)
        {
            if (matchmakingUILayer.activeInHierarchy)
            {
                sharedManager.FadePanel(matchmakingUILayer, 0, time, false, 0, true);
            }
            if (battleUILayer.activeInHierarchy)
            {
                sharedManager.FadePanel(battleUILayer, 0, time, false, 0, true);
            }
        }

        /// <summary>
        /// Hides the weapons and shows the victory panel with the UI ship's surviving crew.
        /// </summary>
        public void ShowVictory()
        {
            SingletonManager<SoundManager>.Instance.PlayMusic("Win");
            weaponsPanel.SetActive(false);
            victoryPanel.gameObject.SetActive(true);

            victoryPanel.ShowVictory(uiShipEntity.LivingCrew);
        }

        /// <summary>
        /// Shows the defeat panel. A retry hint is included only for missions, and the second flag
        /// is true when the battle is not a challenge.
        /// </summary>
        public void ShowDefeat()
        {
            SingletonManager<SoundManager>.Instance.PlayMusic("Loose");
            weaponsPanel.SetActive(false);
            MissionEvent mission = SingletonManager<BattleManager>.Instance.missionEvent;
            defeatPanel.gameObject.SetActive(true);

            string message = mission == null ? string.Empty : SingletonManager<LocalizationManager>.Instance.GetLocalizedText("OPTIMIZE YOUR ROOMS AND TRY AGAIN!");

            defeatPanel.ShowDefeat(message, SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign == null);
        }

        /// <summary>
        /// Timeout and escape share the escape panel and differ only in the sprite. The image
        /// slides to local height 0 over one second.
        /// </summary>
        public void ShowTimeout()
        {
            sharedManager.SetImageWithUnitySprite(escapeImage, spriteManager.GetSpriteByKey("timeout"));
            weaponsPanel.SetActive(false);
            escapePanel.SetActive(true);
            iTween.MoveTo(escapeImage, iTween.Hash("y", 0f, "time", 1.0f, "islocal", true));
        }

        public void ShowEscape()
        {
            sharedManager.SetImageWithUnitySprite(escapeImage, spriteManager.GetSpriteByKey("escape"));
            weaponsPanel.SetActive(false);
            escapePanel.SetActive(true);
            iTween.MoveTo(escapeImage, iTween.Hash("y", 0f, "time", 1.0f, "islocal", true));
        }

        /// <summary>
        /// Replaces the sync notice with the game-over button.
        /// </summary>
        public void EnableGameOverButton()
        {
            syncText.SetActive(false);
            gameOverButton.SetActive(true);
        }

        /// <summary>
        /// Shows challenge progress as wins against the challenge's scoring target and losses
        /// against its lives.
        /// </summary>
        public void ShowChallengeResults()
        {
            sharedManager.FadePanel(challengeResultsPanel, 1, 0.5f, true);
            challengeResultsWinText.text = SingletonManager<UserManager>.Instance.user.ChallengeWins + "/" + SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign.ChallengeScoringArgument;
            challengeResultsLossesText.text = SingletonManager<UserManager>.Instance.user.ChallengeLosses + "/" + SingletonManager<BattleManager>.Instance.currentBattle.ChallengeDesign.Lives;
        }

        public void DestroyClone(GameObject clone)
        {
            Destroy(clone);
        }

        /// <summary>
        /// Turns on the battle manager's debug mode, shows the frame inputs and then starts the
        /// battle through the normal start path.
        /// </summary>
        public void StartDebugMode()
        {
            BattleManager.debugMode = true;
            debugGoToFrameInputField.gameObject.SetActive(true);
            debugSkipFrameInputField.gameObject.SetActive(true);
            AttackEnemyShip();
        }

        public void UnpauseBattle()
        {
            debugUnpauseButton.SetActive(false);
            SingletonManager<BattleManager>.Instance.UnpauseBattle();
        }

        public void SetDebugGoToFrame()
        {
            // Empty or blank input sets the go-to frame to 0. Any other text is parsed as an
            // integer, and non-numeric text makes int.Parse throw.
            BattleManager.debugFrame = debugGoToFrameInputField.text == null || debugGoToFrameInputField.text.Trim() == string.Empty ? 0 : int.Parse(debugGoToFrameInputField.text);
        }

        public void SetDebugSkipFrame()
        {
            // Empty or blank input sets 1 frame per step, and parsed values below 1 are raised to
            // 1.
            BattleManager.debugFrameSkips = debugSkipFrameInputField.text == null || debugSkipFrameInputField.text.Trim() == string.Empty ? 1 : Mathf.Max(1, int.Parse(debugSkipFrameInputField.text));
        }

        /// <summary>
        /// Opens the ammo picker for a weapon slot. It lists the attacking ship's items that match
        /// the room's manufacture type and rank, do not exceed the room's level, and need no
        /// research or have it completed. Items with zero quantity are shown but cannot be clicked;
        /// buttons beyond the list are hidden.
        /// </summary>
        public void OpenAmmoSelectionPanel(int index)
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            RoomEntity roomEntity = gameManager.attackingShipEntity.battleRooms[index + currentWeaponPage * weaponPanel.Length];
            List<Item> availableMissiles = new List<Item>();

            foreach (Item m in gameManager.attackingShipEntity.ship.itemList.ToArray())
            {
                if (m.ItemDesign.ItemType == roomEntity.room.RoomDesign.ManufactureType
                    && m.ItemDesign.MinRoomLevel <= roomEntity.room.RoomDesign.Level
                    && m.ItemDesign.Rank == roomEntity.room.RoomDesign.ItemRank)
                {
                    if (m.ItemDesign.RequiredResearchDesignId == 0 ||
                        (m.ItemDesign.RequiredResearch != null && m.ItemDesign.RequiredResearch.ResearchState == ResearchState.Completed))
                    {
                        availableMissiles.Add(m);
                    }
                }
            }

            WeaponsAmmoSelectionPanel panel = weaponsAmmoSelectionPanel.GetComponent<WeaponsAmmoSelectionPanel>();
            // The slot index is stored on the panel so that ChangeAmmo knows which weapon the
            // choice applies to.
            panel.weaponIndex = index;
            for (int j = 0; j < panel.ammoSelectionButtons.Length; j++)
            {
                if (j < availableMissiles.Count)
                {
                    if (availableMissiles[j].Quantity > 0)
                    {
                        SetCanvasGroupState(panel.ammoSelectionButtons[j], true);
                    }
                    else
                    {
                        // Only interactability and alpha are changed here, so raycast blocking
                        // keeps whatever state the button had before.
                        panel.ammoSelectionButtons[j].GetComponent<CanvasGroup>().interactable = false;
                        panel.ammoSelectionButtons[j].GetComponent<CanvasGroup>().alpha = 0.5f;
                    }
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(panel.ammoSelectionIcons[j].GetComponent<Image>(),
                      availableMissiles[j].ItemDesign.ImageSprite, false
                    );
                    panel.ammoSelectionText[j].text = availableMissiles[j].Quantity.ToString();
                }
                else
                {
                    SetCanvasGroupState(panel.ammoSelectionButtons[j], false);
                }
            }

            weaponsAmmoSelectionPanel.SetActive(true);
            RectTransform rt = weaponsAmmoSelectionPanel.transform as RectTransform;
            float x;
            // Slot 6 is handled as a special case: the picker is shifted left by half its width
            // from the slot's x, while other slots align it directly with the slot.
            if (index != 6)
            {
                x = weaponPanel[index].transform.localPosition.x;
            }
            else
            {
                x = weaponPanel[index].transform.localPosition.x - weaponsAmmoSelectionPanel.GetComponent<RectTransform>().rect.width / 2;
            }
            rt.localPosition = new Vector3(x, weaponsAmmoSelectionPanel.transform.localPosition.y,
                weaponsAmmoSelectionPanel.transform.localPosition.z);

        }

        /// <summary>
        /// Applies an ammo choice. It rebuilds the same filtered item list as
        /// OpenAmmoSelectionPanel, so button index j selects the j-th item, which assumes the
        /// ship's item list has not changed order since the panel opened. The choice is queued as a
        /// SetItem command carrying the item design id.
        /// </summary>
        public void ChangeAmmo(int index)
        {
            weaponsAmmoSelectionPanel.SetActive(false);
            int weaponID = weaponsAmmoSelectionPanel.GetComponent<WeaponsAmmoSelectionPanel>().weaponIndex;
            RoomEntity roomEntity = gameManager.attackingShipEntity.battleRooms[weaponID + currentWeaponPage * weaponPanel.Length];
            List<Item> availableItems = new List<Item>();

            foreach (Item m in gameManager.attackingShipEntity.ship.itemList.ToArray())
            {
                if (m.ItemDesign.ItemType == roomEntity.room.RoomDesign.ManufactureType
                    && m.ItemDesign.MinRoomLevel <= roomEntity.room.RoomDesign.Level
                    && m.ItemDesign.Rank == roomEntity.room.RoomDesign.ItemRank)
                {
                    if (m.ItemDesign.RequiredResearchDesignId == 0 ||
                        (m.ItemDesign.RequiredResearch != null && m.ItemDesign.RequiredResearch.ResearchState == ResearchState.Completed))
                    {
                        availableItems.Add(m);
                    }
                }
            }

            SingletonManager<BattleManager>.Instance.AddCommand(roomEntity, null, BattleCommandType.SetItem, availableItems[index].ItemDesign.ItemDesignId);
        }

        public void CloseAmmoSelectionPanel()
        {
            weaponsAmmoSelectionPanel.SetActive(false);
        }

        /// <summary>
        /// Shows the error dialog behind the notification blocker. The given action replaces any
        /// earlier one and runs when the dialog is closed.
        /// </summary>
        public void ShowErrorPanel(string title, string message, Action endAction = null)
        {
			SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");
            notificationsBlocker.SetActive(true);
            errorPanelCloseAction = endAction;
            errorPanel.SetActive(true);
            errorTitleText.text = title;
            errorMessageText.text = message;
        }

        /// <summary>
        /// Closes the error dialog, restores its confirm button, and then runs the stored close
        /// action, if there is one.
        /// </summary>
        public void HideErrorPanel()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            notificationsBlocker.SetActive(false);
            errorPanelConfirmButton.SetActive(true);
            errorPanel.SetActive(false);
            if (errorPanelCloseAction != null)
            {
                errorPanelCloseAction();
            }
        }

        [Obsolete("This is an obsolete method")]
        public void ShowOptionsPanel(string title, string message, Action yesAction, float countdownTime = 0)
        {
            Action<bool> action = (bool ok) =>
            {
                if (ok && yesAction != null)
                {
                    yesAction();
                }
            };

            notificationsBlocker.SetActive(true);
            optionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"), null, countdownTime, action);
        }

        /// <summary>
        /// Passes the labels, optional sprite key, countdown and bool callback straight to the
        /// options panel. Null label arguments are handed on as they are.
        /// </summary>
        public void ShowOptionsPanel2(string title, string message, Action<bool> yesAction = null, string yesString = null, string noString = null, string spriteKey = null, float countdownTime = 0)
        {
            notificationsBlocker.SetActive(true);
            optionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, yesString, noString, spriteKey, countdownTime, yesAction);
        }

        /// <summary>
        /// Options button callback; only plays the click sound and lifts the notification blocker.
        /// </summary>
        public void OptionsDialogButtonClicked(bool yes)
        {
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            notificationsBlocker.SetActive(false);
        }

        public void RestartReplay()
        {
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            StartCoroutine(RestartScene());
        }

        /// <summary>
        /// Restarts a replay. It resets the battle and fades everything, waits 1.5 s for the fade,
        /// advances the replay iteration counter and reloads the battle scene.
        /// </summary>
        public IEnumerator RestartScene()
        {
            replayOptionsPanel.GetComponent<CanvasGroup>().ignoreParentGroups = false;
            SingletonManager<BattleManager>.Instance.ResetBattle(); ;
            gameManager.FadeAll();

            yield return new WaitForSeconds(1.5f);
            BattleManager.replayIterationId++;
            SceneManager.LoadScene("BattleScene");
        }


        /// <summary>
        /// Toggles the static replay pause flag. The button shows the action it will perform next:
        /// the pause icon while the replay is running and the play icon while it is paused.
        /// </summary>
        public void PauseResumeReplay()
        {
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (BattleManager.replayPause)
            {
                BattleManager.replayPause = false;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(replayPauseResumeButton.GetComponent<Image>(),
                    spriteManager.GetSpriteByKey("replay_Pause"));
            }
            else
            {
                BattleManager.replayPause = true;
                Singleton<SharedManager>.Instance.SetImageWithUnitySprite(replayPauseResumeButton.GetComponent<Image>(),
                    spriteManager.GetSpriteByKey("replay_Play"));
            }
        }

        /// <summary>
        /// Switches the replay between normal speed (modifier 1) and triple speed (modifier 3); the
        /// button is tinted yellow while the speed is tripled.
        /// </summary>
        public void ToggleReplaySpeed()
        {
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            if (BattleManager.frameSizeModifier > 1)
            {
                BattleManager.frameSizeModifier = 1.0;
                replaySpeedUpButton.GetComponent<Image>().color = Color.white;
            }
            else
            {
                BattleManager.frameSizeModifier = 3.0;
                replaySpeedUpButton.GetComponent<Image>().color = Color.yellow;
            }
        }

        /// <summary>
        /// Asks to confirm a membership purchase with a 3-second countdown. On yes it fires the
        /// victory panel's hidden join button and hides the visible button and its blocker.
        /// </summary>
        public void PurchaseButtonClicked()
        {
            SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
            Action<bool> action = (bool ok) =>
            {
                if (ok)
                {
                    victoryPanel.victoryRewardsVIPJoinButtonHidden.GetComponent<Button>().onClick.Invoke();
                    victoryPanel.victoryRewardsVIPJoinButton.SetActive(false);
                    victoryPanel.victoryRewardsVIPBlocker.SetActive(false);
                }
            };

            ShowOptionsPanel2(
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Monthly Subscription"),
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Become a Pixel Starships member to gain access to extended storyline, exclusive daily rewards and 50% loot bonuses?"),
                action, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
                SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"), null, 3
            );
        }


        /// <summary>
        /// Credits the Starbux amount mapped to the purchased store product and reports success.
        /// For a subscription the message has no placeholder, so the amount is not shown; other
        /// products show it through {0}.
        /// </summary>
        public void PurchaseCompleted(Product product)
        {
            int depositAmount = SingletonManager<PaymentHelper>.Instance.GetStarbuxAmountForStoreProduct(product);
            SingletonManager<PaymentHelper>.Instance.MakeADeposit(CurrencyType.Starbux, depositAmount);
            ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Successful"),
                string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(product.definition.type == ProductType.Subscription ? "You have successfully subscribed to Monthly Membership!"
                    : "{0} Starbux have been added to your account"), depositAmount));
        }

        public void PurchaseError(Product product, PurchaseFailureReason failReason)
        {

        }

        /// <summary>
        /// Fades the chat layer in or out over half a second.
        /// </summary>
        public void SetChatUIState(bool state)
        {
            if (state)
            {
                sharedManager.FadePanel(chatUILayer, 1, 0.5f, true);
            }
            else
            {
                sharedManager.FadePanel(chatUILayer, 0, 0.5f, false);
            }
        }
    }
}
