/*
 * Runs the interface of the adventure battle scene, from choosing crew before the fight through
 * turn commands, targeting and the end screens. Pointer events on crew arrive at CrewMouseEvent,
 * which tells a quick tap from a held press by timing. Taps add or remove crew before battle or
 * pick an attack target during it, and holds open a stat panel through the CheckIfPressHold
 * coroutine. The battle controller in gameManager owns the crew lists and battle state; this class
 * reads them and calls back into it for moves, commands, scans and the battle result.
 * RunAdventureTurn and CharacterActionDone bracket each turn, sharing currentTurnCharacter and
 * selectedCharacter with the info panels, while asset downloads feed per-file progress into a
 * dictionary that a coroutine sums into a percentage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using UnityEngine.UI;

namespace PixelStarships
{
	public class AdventureSceneUIManager : TempSingleton<AdventureSceneUIManager>
	{
		#region Properties
		public AdventureSceneController gameManager;
		private Action optionsPanelYesAction;

		public GameObject uiLayer;
		public GameObject selectionLayer;
		public GameObject dummyPrefab;

		//Blockers
		public GameObject backgroundBlocker;
		public GameObject notificationsBlocker;

		//Error Panel
		public GameObject errorPanel;
		public GameObject errorPanelConfirmButton;
		public Text errorTitleText;
		public Text errorMessageText;

		/// <summary>
		/// Set by ShowErrorPanel and run by HideErrorPanel after the panel closes; when it is null
		/// nothing runs.
		/// </summary>
		private Action errorPanelCloseAction;
		/// <summary>
		/// Portrait shown on the enemy panel while enemies are still unscanned.
		/// </summary>
		private Sprite defaultProfileSprite;

		public GameObject loadingPanel;
		public Text loadingText;
		/// <summary>
		/// Maps each downloading file name to its last reported progress; AnimateLoadingText sums
		/// the values, reading each one as a percentage of a single file.
		/// </summary>
		private Dictionary<string, int> fileProgressDictionary = new Dictionary<string, int>();
		/// <summary>
		/// Handle to AnimateLoadingText, kept so that a failed download can stop it.
		/// </summary>
		private Coroutine loadingCoroutine;
		/// <summary>
		/// Number of files requested by the current DownloadAssetFiles call; it is both the divisor
		/// for the overall percentage and the loading loop's end condition.
		/// </summary>
		private int requiredDownload;

		//Options Panel
		public GameObject optionsPanel;

		//Bottom-Left, Inventory
		public GameObject inventoryFrame;
		public GameObject characterSortButton;
		public Text characterSortText;

		public GameObject inventoryCharacterScroller;
		public GameObject inventoryCharacterList;
		public GameObject scanButton;
		public GameObject scanCostIcon;
		public Text scanCostText;
		public GameObject scanEffect;

		//Bottom-Right, Adventure Start Panel
		public GameObject adventureStartPanel;
		public GameObject startAdventureButton;
		public Text startAdventureButtonText;
		public GameObject surrenderButton;
		public Text surrenderButtonText;
		public Text adventureStartText;
		public GameObject commandsPanel;
		public GameObject escapeButton;
		public GameObject attackCommandButton;
		public GameObject defendCommandButton;
		public GameObject chargeCommandButton;
		public GameObject itemCommandButton;
		public GameObject waitCommandButton;
		public Text escapeText;
		public Text attackCommandText;
		public Text defendCommandText;
		public Text chargeCommandText;
		public Text itemCommandText;
		public Text waitCommandText;

		//Top-Left Character Info
		public GameObject selectTargetPanel;
		public Text selectTargetInstructionText;
		public CrewMiniProfilePanel playerCrewProfilePanel;
		public CrewMiniProfilePanel enemyCrewProfilePanel;

		//Victory Victory
		public GameObject endPanel;
		public VictoryPanel victoryPanel;
		public DefeatPanel defeatPanel;
		public GameObject gameOverButton;

		public GameObject prefab;
		public GameObject mouseObject;
		/// <summary>
		/// Crew whose turn is running: set by RunAdventureTurn, cleared by CharacterActionDone, and
		/// read by commands and the PointerUp handler to restore the right info panel.
		/// </summary>
		public CharacterEntity currentTurnCharacter;
		/// <summary>
		/// Crew under a pointer press, set on PointerDown and cleared on PointerUp;
		/// RunAdventureTurn checks it so a new turn does not replace a panel the user is holding
		/// open.
		/// </summary>
		public CharacterEntity selectedCharacter;

		/// <summary>
		/// The setter turns any value above 9 or below 0 into 0, so NextSortCrew stepping past 9
		/// wraps around: 9 incremented gives 10, which is stored as 0.
		/// </summary>
		public SortType CurrentSort
		{
			get { return _currentSort; }
			set { _currentSort = (SortType) Mathf.Max(0, ((int) value <= 9) ? (int) value : 0); }
		}

		private SortType _currentSort;
		/// <summary>
		/// Command chosen in CommandClicked, read when a target is tapped to decide what happens to
		/// it.
		/// </summary>
		private AdventureCommandTypes lastCommand = AdventureCommandTypes.Wait;
		/// <summary>
		/// Time of the last PointerDown, compared with pressHoldTime to tell taps from holds.
		/// </summary>
		private DateTime lastPressTime;
		/// <summary>
		/// Threshold in seconds: a click within it is a tap, and a press lasting past it opens the
		/// info panel.
		/// </summary>
		private double pressHoldTime = .5;
		/// <summary>
		/// True between PointerDown and PointerUp; CheckIfPressHold stops polling once it turns
		/// false.
		/// </summary>
		private bool pressing;
		private SharedManager sharedManager;

		#endregion

		private void Awake()
		{
			sharedManager = Singleton<SharedManager>.Instance;

			if (Application.isPlaying)
			{
				// Hides the UI layer in play mode; CrewCreated later hands it to FadePanel to
				// bring it back.
				uiLayer.SetActive(false);
			}

			// The sort label is localized from the enum name, so a LVL sort looks up "LVL".
			characterSortText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
		}

		private void Start()
		{
		}

		private void Update()
		{
		}

		private void OnEnable()
		{
			//如果是编辑器模式,则不提示隐藏UILayer
			if (!Application.isPlaying)
			{
			}
		}

		/// <summary>
		/// Applies sprites from SpriteManager to buttons, frames and portraits, then localizes the
		/// labels.
		/// </summary>
		public void InitializeUI()
		{
			sharedManager = Singleton<SharedManager>.Instance;

			sharedManager.SetImageWithUnitySprite(characterSortButton.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("RoomStatesBar"), true);
			sharedManager.SetImageWithUnitySprite(inventoryFrame.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("conditionCellClick"), false, Image.Type.Sliced);

			sharedManager.SetImageWithUnitySprite(startAdventureButton.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AdventureUI"), false, Image.Type.Sliced);
			sharedManager.SetImageWithUnitySprite(surrenderButton.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("AdventureUI_2"), false, Image.Type.Sliced);

			sharedManager.SetImageWithUnitySprite(scanCostIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("iconCash"), preserveAspect: true);
			sharedManager.SetImageWithUnitySprite(scanButton.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButton"), false, Image.Type.Sliced);
			sharedManager.SetImageSpriteStates(scanButton.GetComponent<Button>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonActive"), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("OpponentButtonDisabled"));

			sharedManager.SetImageWithUnitySprite(playerCrewProfilePanel.portrait.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("ProfileDefault"), true);
			sharedManager.SetImageWithUnitySprite(enemyCrewProfilePanel.portrait.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("ProfileDefault"), true);

			// Each label's current text serves as its localization key, so these lines expect the
			// labels still to hold the keys set in the scene.
			startAdventureButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(startAdventureButtonText.text);
			surrenderButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(surrenderButtonText.text);
			adventureStartText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(adventureStartText.text);

			escapeText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(escapeText.text);
			attackCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(attackCommandText.text);
			defendCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(defendCommandText.text);
			chargeCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(chargeCommandText.text);
			itemCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(itemCommandText.text);
			waitCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(waitCommandText.text);

			characterSortText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
			// The scan label shows a fixed cost of 2, matching the 2 credits ScanEnemies deducts
			// and the threshold checked in CrewCreated.
			scanCostText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Scan") + " 2";
		}

		/// <summary>
		/// Shows the start panel and inventory and fades in the UI layer once crew exist. The scan
		/// button is enabled only when the user holds at least 2 credits; otherwise the cost text
		/// turns red and the button keeps its previous interactable state.
		/// </summary>
		public void CrewCreated()
		{
			adventureStartPanel.SetActive(true);
			ShowInventory();
			sharedManager.FadePanel(uiLayer, 1, 0.5f, true);

			if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
			{
				scanButton.GetComponent<Button>().interactable = true;
				scanCostText.color = Color.white;
			}
			else
			{
				scanCostText.color = Color.red;
			}
		}

		public void CrewMouseEvent(GameObject crew, EventTriggerType type, PointerEventData data)
		{
			CharacterEntity characterEntity = crew.GetComponent<CharacterEntity>();
			switch (type)
			{
				case EventTriggerType.PointerClick:
					// A click counts as a tap only if it comes less than pressHoldTime after
					// PointerDown; a longer press has already been handled as a hold by
					// CheckIfPressHold.
					if ((DateTime.Now - lastPressTime).TotalSeconds < pressHoldTime)
					{
						if (characterEntity.IsAlive)
						{
							// Before battle, tapping a player crew (one with a ship) toggles it in
							// or out of the battle lineup, and the inventory is re-sorted so the
							// list drops or regains that crew.
							if (!gameManager.battleStarted)
							{
								if (characterEntity.Character.ship != null)
								{
									SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

									if (gameManager.battleCharacterEntities.Contains(characterEntity))
									{
										gameManager.RemoveCrewFromBattle(characterEntity);
									}
									else
									{
										gameManager.AddCrewToBattle(characterEntity);
									}

									SortCrewList();
								}
							}
							else if (characterEntity.Character.ship == null && selectTargetPanel.activeInHierarchy)
							{
								// During battle, a tap on an enemy (no ship) only counts while the
								// target panel is open. It closes targeting and acts on
								// lastCommand, where only Attack is handled.
								SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
								HideSelectTargetPanel();
								HidePlayerCrewInfo();

								switch (lastCommand)
								{
									case AdventureCommandTypes.Attack:
										gameManager.MoveCharacterToAttackTarget(currentTurnCharacter, characterEntity);
										break;
								}
							}
						}
					}
					break;
				case EventTriggerType.PointerDown:
					// PointerDown starts the hold timer, and the coroutine opens the info panel if
					// the press outlasts pressHoldTime.
					lastPressTime = DateTime.Now;
					pressing = true;
					selectedCharacter = characterEntity;
					StartCoroutine(CheckIfPressHold(characterEntity));
					break;
				case EventTriggerType.PointerUp:
					pressing = false;
					selectedCharacter = null;
					// On release before battle, the panel a hold opened is closed. During battle,
					// that side's panel falls back to the current turn's crew if it is on the same
					// side, and closes otherwise.
					if (!gameManager.battleStarted)
					{
						if (characterEntity.Character.ship != null)
						{
							HidePlayerCrewInfo();
						}
						else
						{
							HideEnemyCrewInfo();
						}
					}
					else
					{
						if (characterEntity.Character.ship == null)
						{
							if (currentTurnCharacter != null && currentTurnCharacter.Character.ship == null)
							{
								ShowEnemyCrewInfo(currentTurnCharacter);
							}
							else
							{
								HideEnemyCrewInfo();
							}
						}
						else
						{
							if (currentTurnCharacter != null && currentTurnCharacter.Character.ship != null)
							{
								ShowPlayerCrewInfo(currentTurnCharacter);
							}
							else
							{
								HidePlayerCrewInfo();
							}
						}
					}

					break;
			}
		}

		/// <summary>
		/// Polls once per frame while the press lasts. Once more than pressHoldTime has passed, it
		/// opens the player or enemy panel for the pressed crew and ends; a release before that
		/// ends the loop with no panel.
		/// </summary>
		public IEnumerator CheckIfPressHold(CharacterEntity characterEntity)
		{
			bool infoPanelOpened = false;
			while (pressing && !infoPanelOpened)
			{
				yield return null;
				if ((DateTime.Now - lastPressTime).TotalSeconds > pressHoldTime)
				{
					infoPanelOpened = true;
					if (characterEntity.Character.ship != null)
					{
						ShowPlayerCrewInfo(characterEntity);
					}
					else
					{
						ShowEnemyCrewInfo(characterEntity);
					}
				}
			}
		}

		public void ShowPlayerCrewInfo(CharacterEntity characterEntity)
		{
			sharedManager.SetImageWithUnitySprite(playerCrewProfilePanel.portrait.GetComponent<Image>(), characterEntity.Character.ProfileSprite, true);
			playerCrewProfilePanel.character = characterEntity.Character;
			playerCrewProfilePanel.nameText.text = characterEntity.Character.CharacterName;
			playerCrewProfilePanel.levelText.text = characterEntity.Character.Level.ToString();

			// HP comes from the stored stats before battle and from the live entity value during
			// battle. Both it and MaxHp are divided by 100 and printed with at most one decimal,
			// so 1250 of 1500 shows as 12.5/15.
			playerCrewProfilePanel.hpText.text =
				string.Format("{0}: {1:0.#}/{2:0.#}", SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP"),
					(!gameManager.battleStarted ? characterEntity.Character.currentStats.HP : characterEntity.Hp) / 100d,
					characterEntity.MaxHp / 100d);
			playerCrewProfilePanel.atkText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK") + ": " + characterEntity.Character.currentStats.ATK;
			playerCrewProfilePanel.rprText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR") + ": " + characterEntity.Character.currentStats.RPR;
			playerCrewProfilePanel.ablText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL") + ": " + characterEntity.Character.currentStats.ABL;
			playerCrewProfilePanel.staText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA") + ": " + characterEntity.Character.currentStats.STA;
			playerCrewProfilePanel.pltText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT") + ": " + characterEntity.Character.currentStats.PLT;
			playerCrewProfilePanel.shlText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL") + ": " + characterEntity.Character.currentStats.SHL;
			playerCrewProfilePanel.engText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG") + ": " + characterEntity.Character.currentStats.ENG;
			playerCrewProfilePanel.wpnText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN") + ": " + characterEntity.Character.currentStats.WPN;
			playerCrewProfilePanel.gameObject.SetActive(true);
		}

		public void HidePlayerCrewInfo()
		{
			playerCrewProfilePanel.character = null;
			playerCrewProfilePanel.gameObject.SetActive(false);
		}

		/// <summary>
		/// Enemy details appear only after gameManager.enemiesScanned is set; before that, the
		/// panel shows question marks and the default portrait. The character is stored either way
		/// so RunAdventureTurn can tell which enemy is on display.
		/// </summary>
		public void ShowEnemyCrewInfo(CharacterEntity characterEntity)
		{
			enemyCrewProfilePanel.character = characterEntity.Character;
			if (gameManager.enemiesScanned)
			{
				sharedManager.SetImageWithUnitySprite(enemyCrewProfilePanel.portrait.GetComponent<Image>(), characterEntity.Character.ProfileSprite, true);
				enemyCrewProfilePanel.nameText.text = characterEntity.Character.CharacterName;
				enemyCrewProfilePanel.levelText.text = characterEntity.Character.Level.ToString();

				enemyCrewProfilePanel.hpText.text = string.Format("{0}: {1:0.#}/{2:0.#}",
					SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP"),
					(!gameManager.battleStarted ? characterEntity.Character.currentStats.HP : characterEntity.Hp)/100d,
					characterEntity.MaxHp/100d);
				enemyCrewProfilePanel.atkText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK") + ": " + characterEntity.Character.currentStats.ATK;
				enemyCrewProfilePanel.rprText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR") + ": " + characterEntity.Character.currentStats.RPR;
				enemyCrewProfilePanel.ablText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL") + ": " + characterEntity.Character.currentStats.ABL;
				enemyCrewProfilePanel.staText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA") + ": " + characterEntity.Character.currentStats.STA;
				enemyCrewProfilePanel.pltText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT") + ": " + characterEntity.Character.currentStats.PLT;
				enemyCrewProfilePanel.shlText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL") + ": " + characterEntity.Character.currentStats.SHL;
				enemyCrewProfilePanel.engText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG") + ": " + characterEntity.Character.currentStats.ENG;
				enemyCrewProfilePanel.wpnText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN") + ": " + characterEntity.Character.currentStats.WPN;
			}
			else
			{
				sharedManager.SetImageWithUnitySprite(enemyCrewProfilePanel.portrait.GetComponent<Image>(), defaultProfileSprite, true);
				enemyCrewProfilePanel.nameText.text = "???";
				enemyCrewProfilePanel.levelText.text = "??";

				enemyCrewProfilePanel.hpText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP") + ": ???";
				enemyCrewProfilePanel.atkText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK") + ": ???";
				enemyCrewProfilePanel.rprText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR") + ": ???";
				enemyCrewProfilePanel.ablText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL") + ": ???";
				enemyCrewProfilePanel.staText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA") + ": ???";
				enemyCrewProfilePanel.pltText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT") + ": ???";
				enemyCrewProfilePanel.shlText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL") + ": ???";
				enemyCrewProfilePanel.engText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG") + ": ???";
				enemyCrewProfilePanel.wpnText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN") + ": ???";
			}
			enemyCrewProfilePanel.gameObject.SetActive(true);
		}

		public void HideEnemyCrewInfo()
		{
			// Clearing the stored character matters because RunAdventureTurn compares it with
			// selectedCharacter.
			enemyCrewProfilePanel.character = null;
			enemyCrewProfilePanel.gameObject.SetActive(false);
		}

		/// <summary>
		/// Counts the player crew (those with a ship) in the battle lineup. With none, the start
		/// button is disabled and asks for a selection; otherwise the count fills the {0} slot of
		/// the localized format, so two crew put 2 there.
		/// </summary>
		public void UpdateAdventureStartPanel()
		{
			int playerCrewCount = 0;
			foreach (CharacterEntity characterEntity in gameManager.battleCharacterEntities.ToArray())
			{
				if (characterEntity.Character.ship != null)
				{
					++playerCrewCount;
				}
			}

			if (playerCrewCount == 0)
			{
				startAdventureButton.GetComponent<Button>().interactable = false;
				startAdventureButtonText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SELECT CREW TO START");
			}
			else
			{
				startAdventureButton.GetComponent<Button>().interactable = true;
				startAdventureButtonText.text = string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("START ({0}/3) CREW)"), playerCrewCount);
			}
		}

		/// <summary>
		/// Slides the inventory frame to a local y equal to its own height over half a second;
		/// HideInventory slides it back to y 0.
		/// </summary>
		public void ShowInventory()
		{
			characterSortButton.SetActive(true);
			iTween.MoveTo(inventoryFrame, iTween.Hash("y", inventoryFrame.GetComponent<RectTransform>().rect.height, "time", 0.5f, "islocal", true));
		}

		public void HideInventory()
		{
			iTween.MoveTo(inventoryFrame, iTween.Hash("y", 0f, "time", 0.5f, "islocal", true));
		}

		/// <summary>
		/// Steps to the next sort key, wrapping through the CurrentSort setter, then relabels the
		/// button and re-sorts the list.
		/// </summary>
		public void NextSortCrew()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			CurrentSort++;
			characterSortText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(CurrentSort.ToString());
			SortCrewList();
		}

		/// <summary>
		/// Rebuilds the inventory list from the player crew not in the battle lineup, ordered by
		/// the current sort key.
		/// </summary>
		public void SortCrewList()
		{
			List<CharacterEntity> characterEntities = new List<CharacterEntity>();
			foreach (CharacterEntity characterEntity in gameManager.playerCharacterEntities.ToArray())
			{
				if (!gameManager.battleCharacterEntities.Contains(characterEntity))
				{
					characterEntities.Add(characterEntity);
					// Each idle crew is first moved under CharacterManager so it leaves the list.
					// Re-adding them in sorted order below then sets the sibling order, because
					// SetParent places a child last.
					characterEntity.transform.SetParent(SingletonManager<CharacterManager>.Instance.transform, false);
				}
			}

			// Sorting is ascending by the chosen stat. List.Sort is not stable, so crew with equal
			// values may swap places between sorts, and a single crew is not sorted at all.
			if (characterEntities.Count > 1)
			{
				switch (CurrentSort)
				{
					case SortType.LVL:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.Level.CompareTo(y.Character.Level); });
						Debug.LogWarning("Sorting by LVL");
						break;
					case SortType.HP:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.HP.CompareTo(y.Character.currentStats.HP); });
						break;
					case SortType.ATK:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.ATK.CompareTo(y.Character.currentStats.ATK); });
						break;
					case SortType.RPR:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.RPR.CompareTo(y.Character.currentStats.RPR); });
						break;
					case SortType.ABL:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.ABL.CompareTo(y.Character.currentStats.ABL); });
						break;
					case SortType.STA:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.STA.CompareTo(y.Character.currentStats.STA); });
						break;
					case SortType.PLT:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.PLT.CompareTo(y.Character.currentStats.PLT); });
						break;
					case SortType.SHL:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.SHL.CompareTo(y.Character.currentStats.SHL); });
						break;
					case SortType.ENG:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.ENG.CompareTo(y.Character.currentStats.ENG); });
						break;
					case SortType.WPN:
						characterEntities.Sort( (CharacterEntity x, CharacterEntity y) =>
						{ return x.Character.currentStats.WPN.CompareTo(y.Character.currentStats.WPN); });
						break;
				}
			}

			foreach (CharacterEntity characterEntity in characterEntities)
			{
				GameObject characterObject = characterEntity.gameObject;
				characterObject.transform.SetParent(inventoryCharacterList.transform, false);
				// Each entity is given the sort key so its own UpdateUI can reflect it.
				characterEntity.sortType = CurrentSort;
				characterEntity.UpdateUI();
			}
		}

		/// <summary>
		/// Records the battle as won by the defender and leaves for the main scene at once.
		/// </summary>
		public void Surrender()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			gameManager.FinalizeBattle(OutcomeType.DefenderWon);
			gameManager.ReturnToMainScene();
		}

		#region Loading Panel
		/// <summary>
		/// With an empty stack, the finish delegate runs at once. Otherwise the loading panel
		/// opens, AnimateLoadingText starts with the delegate, and AssetFileManager reports each
		/// file's progress to AssetFilesDownloaded.
		/// </summary>
		public void DownloadAssetFiles(Stack requiredStack, SimpleManager.GenericDelegate finishDel)
		{
			// A fresh dictionary keeps progress from an earlier download from counting toward this
			// one.
			fileProgressDictionary = new Dictionary<string, int>();
			loadingText.text = "0%";

			requiredDownload = requiredStack.Count;

			if (requiredDownload > 0) //has stuff to download
			{
				loadingPanel.SetActive(true);
				loadingCoroutine = StartCoroutine(AnimateLoadingText(finishDel));
          
				AssetFileManager.DownloadAssetsDelegate del = AssetFilesDownloaded;
				SingletonManager<AssetFileManager>.Instance.downloadAssets(requiredStack, del, 10);
			}
			else
			{
				finishDel();
			}
		}

		/// <summary>
		/// Records each file's latest progress, replacing any earlier entry for the same name. A
		/// failure stops the loading animation and hides the panel, so the finish delegate given to
		/// DownloadAssetFiles does not run.
		/// </summary>
		public void AssetFilesDownloaded(string filename, int fileProgress, string message, bool success, Action failAction = null)
		{
			if (!success)
			{
				StopCoroutine(loadingCoroutine);
				loadingPanel.SetActive(false);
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
		/// Sums per-file progress each physics step and shows the average as a percentage, using
		/// integer division. For example, three files at 100, 100 and 50 sum to 250 and show 83%;
		/// since 250/100 is 2, which is below 3, the loop continues. When every file reaches 100,
		/// the sum over 100 equals the file count and the loop ends. Then 100% shows, and one frame
		/// later the panel hides and the delegate runs.
		/// </summary>
		public IEnumerator AnimateLoadingText(SimpleManager.GenericDelegate del)
		{
			loadingPanel.SetActive(true);
			int progress = 0;
			while (progress / 100 < requiredDownload)
			{
				progress = 0;
				foreach (var keyvalue in fileProgressDictionary)
				{
					progress += keyvalue.Value;
				}
				loadingText.text = (progress / requiredDownload) + "%";
				yield return new WaitForFixedUpdate();
			}
			loadingText.text = "100%";
			yield return null;
			loadingPanel.SetActive(false);
			if (del != null)
				del();
		}
		#endregion

		#region Scan
		/// <summary>
		/// Asks BattleManager to scan the mission battle when one exists, deducts 2 credits from
		/// the local user record and disables the scan button. The cost label turns red if fewer
		/// than 2 credits remain.
		/// </summary>
		public void ScanEnemies()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			Battle battle = AdventureSceneController.missionBattle;
			if (battle != null)
			{
				SingletonManager<BattleManager>.Instance.ScanBattle(battle.BattleId);
			}
			SingletonManager<UserManager>.Instance.user.Credits -= 2;
			scanButton.GetComponent<Button>().interactable = false;

			if (SingletonManager<UserManager>.Instance.user.Credits >= 2)
			{
				scanCostText.color = Color.white;
			}
			else
			{
				scanCostText.color = Color.red;
			}

			ScanAnimation();
		}

		/// <summary>
		/// Resets the effect to full scale, shrinks it to 1% width over 0.5 seconds and deactivates
		/// it after 0.6 seconds, just after the shrink ends. Enemies are revealed at once, not when
		/// the effect finishes.
		/// </summary>
		public void ScanAnimation()
		{
			scanEffect.transform.localScale = Vector3.one;
			scanEffect.SetActive(true);
			sharedManager.ScaleToAction(null, scanEffect, new Vector3(0.01f, 1, 1), 0.5f, "linear");
			sharedManager.DelayDeactivate(scanEffect, 0.6f);
			RevealEnemies();
		}

		public void RevealEnemies()
		{
			gameManager.RevealEnemies();
		}
		#endregion

		/// <summary>
		/// Shows or hides an object through its CanvasGroup, switching alpha, raycast blocking and
		/// interactivity together; the object must carry a CanvasGroup.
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
		/// Fades uiLayer toward 0 over the given time, and only while it is active in the
		/// hierarchy.
		/// </summary>
		public void FadeUILayers(float time)
		{
			if (uiLayer.activeInHierarchy)
			{
				sharedManager.FadePanel(uiLayer, 0, time, false);
			}

			if (uiLayer.activeInHierarchy)
			{
				sharedManager.FadePanel(uiLayer, 0, time, false);
			}
		}

		/// <summary>
		/// Puts the notification blocker behind the panel and stores endAction for HideErrorPanel;
		/// a new call replaces any stored action.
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

		public void HideErrorPanel()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			notificationsBlocker.SetActive(false);
			// The confirm button is reactivated so the next error panel has it even if it was
			// hidden.
			errorPanelConfirmButton.SetActive(true);
			errorPanel.SetActive(false);
			if (errorPanelCloseAction != null) errorPanelCloseAction();
		}

		/// <summary>
		/// Turns the notification blocker on and hands the message, labels, sprite key, countdown
		/// and yes callback to the OptionPanelControoler on optionsPanel.
		/// </summary>
		public void ShowOptionsPanel(string title, string message, Action<bool> yesAction = null, string yesString = null, string noString = null, string spriteKey = null, float countdownTime = 0)
		{
			notificationsBlocker.SetActive(true);
			optionsPanel.GetComponent<OptionPanelControoler>().UpdateMessage(title, message, yesString, noString, spriteKey, countdownTime, yesAction);
		}

		/// <summary>
		/// Turns off the notification blocker that ShowOptionsPanel turned on.
		/// </summary>
		public void OptionsDialogButtonClicked(bool yes)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			notificationsBlocker.SetActive(false);
		}

		/// <summary>
		/// Hides the inventory, fades out the start panel over one second, switches to battle music
		/// and lets the controller begin the fight.
		/// </summary>
		public void StartAdventure()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");

			HideInventory();

			Singleton<SharedManager>.Instance.FadePanel(adventureStartPanel, 0, 1, false);
			SingletonManager<SoundManager>.Instance.PlayMusic("Battle");
			gameManager.StartAdventure();
		}

		public void SetCharacterTargetingState(CharacterEntity characterEntity, bool state)
		{
			characterEntity.selectionArrow.SetActive(state);
		}

		#region Commands
		public void RunAdventureTurn(CharacterEntity characterEntity)
		{
			// Repeated calls for the crew already in its turn do nothing.
			if (currentTurnCharacter != characterEntity)
			{
				if (currentTurnCharacter != null)
				{
					// The previous crew's highlight reverts: a white border and green circle when
					// its ShipId is nonzero, black and red when ShipId is 0.
					currentTurnCharacter.SetCharacterPartBorderColor(
						currentTurnCharacter.Character.ShipId != 0
							? CharacterPartBorderColor.White
							: CharacterPartBorderColor.Black);
					currentTurnCharacter.SetGroundCircleColor(currentTurnCharacter.Character.ShipId != 0 ? Color.green : Color.red);
					currentTurnCharacter.ApplyGroupColor();

					SetCharacterTargetingState(currentTurnCharacter, false);
				}

				currentTurnCharacter = characterEntity;
				currentTurnCharacter.SetCharacterPartBorderColor(CharacterPartBorderColor.Yellow);
				currentTurnCharacter.SetGroundCircleColor(Color.yellow);
				currentTurnCharacter.ApplyGroupColor();

				// Automatic crew get a random command from the controller. An enemy's panel is
				// shown unless the user is holding a press on a different enemy.
				if (!characterEntity.manualTargeting)
				{
					if (characterEntity.Character.ship == null)
					{
						if (selectedCharacter == null || selectedCharacter == characterEntity || selectedCharacter.Character.ship != null)
						{
							ShowEnemyCrewInfo(characterEntity); //characterEntity == selectedCharacter show current crew
						}
					}

					gameManager.GiveCharacterRandomCommand(characterEntity);
				}
				else
				{
					// Manual crew show a targeting arrow, the commands panel, and the player panel
					// unless the user is pressing a player crew. The enemy panel stays open only
					// if it shows the crew being pressed.
					SetCharacterTargetingState(currentTurnCharacter, true);

					if (selectedCharacter == null || selectedCharacter.Character != enemyCrewProfilePanel.character)
					{
						HideEnemyCrewInfo();
					}

					if (selectedCharacter == null || selectedCharacter.Character.ship == null)
					{
						ShowPlayerCrewInfo(characterEntity);
					}
					ShowCommandsPanel();

					// All other battle crew are dimmed to half alpha until CharacterActionDone
					// restores them.
					foreach (CharacterEntity entity in gameManager.battleCharacterEntities.ToArray())
					{
						if (entity != currentTurnCharacter)
						{
							entity.GetComponent<CanvasGroup>().alpha = 0.5f;
						}
					}
				}
			}
		}

		/// <summary>
		/// Ends a turn by restarting the crew's action timer, restoring its non-turn colors, hiding
		/// its arrow and returning every battle crew to full alpha. currentTurnCharacter is cleared
		/// even when null is passed.
		/// </summary>
		public void CharacterActionDone(CharacterEntity characterEntity)
		{
			if (characterEntity != null)
			{
				characterEntity.AdventureRestartActionTimer();
				characterEntity.SetCharacterPartBorderColor(
					characterEntity.Character.ShipId != 0 ? CharacterPartBorderColor.White : CharacterPartBorderColor.Black);
				characterEntity.SetGroundCircleColor(characterEntity.Character.ShipId != 0 ? Color.green : Color.red);
				characterEntity.ApplyGroupColor();

				SetCharacterTargetingState(characterEntity, false);

				foreach (CharacterEntity entity in gameManager.battleCharacterEntities.ToArray())
				{
					entity.GetComponent<CanvasGroup>().alpha = 1;
				}
			}

			currentTurnCharacter = null;
		}

		/// <summary>
		/// The Defend button works only when no crew is defending or the current crew is the
		/// defender; the label reads Return for the defender and Defend otherwise.
		/// </summary>
		public void ShowCommandsPanel()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("menuOpen.wav");

			commandsPanel.SetActive(true);
			defendCommandButton.GetComponent<Button>().interactable = (gameManager.playerDefender == null || gameManager.playerDefender == currentTurnCharacter);
			defendCommandText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(
				gameManager.playerDefender != currentTurnCharacter ? "Defend" : "Return");
		}

		public void HideCommandsPanel()
		{
			commandsPanel.SetActive(false);
		}

		public void AttemptEscape()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			gameManager.AttemptEscape();
		}

		/// <summary>
		/// The index is cast straight to AdventureCommandTypes, so button indices must match the
		/// enum values. Attack waits for a target tap in CrewMouseEvent, Defend and Wait act at
		/// once and close the panels, and other values do nothing here.
		/// </summary>
		public void CommandClicked(int index)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			lastCommand = (AdventureCommandTypes) index;
			switch ((AdventureCommandTypes) lastCommand)
			{
				case AdventureCommandTypes.Attack:
					ShowSelectTargetPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Select Attack Target"));
					break;
				case AdventureCommandTypes.Defend:
					HidePlayerCrewInfo();
					HideCommandsPanel();
					gameManager.SetCharacterToDefend(currentTurnCharacter);
					break;
				case AdventureCommandTypes.Wait:
					HidePlayerCrewInfo();
					HideCommandsPanel();
					currentTurnCharacter.AdventureWaitAction();
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Swaps the commands panel for the target prompt and a background blocker, then marks who
		/// can be targeted. Player crew get arrows and full alpha only if targetFriendly, and
		/// enemies only if targetAttackers; the current crew's arrow follows targetSelf, with its
		/// alpha left alone.
		/// </summary>
		public void ShowSelectTargetPanel(string instructionText = "Select Target", bool targetAttackers = true, bool targetFriendly = false, bool targetSelf = false)
		{
			selectTargetInstructionText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(instructionText);

			commandsPanel.SetActive(false);
			backgroundBlocker.SetActive(true);
			selectTargetPanel.SetActive(true);

			foreach (CharacterEntity characterEntity in gameManager.playerCharacterEntities.ToArray())
			{
				if (characterEntity == currentTurnCharacter)
				{
					SetCharacterTargetingState(characterEntity, targetSelf);
					continue;
				}

				characterEntity.GetComponent<CanvasGroup>().alpha = !targetFriendly ? 0.5f : 1;
				SetCharacterTargetingState(characterEntity, targetFriendly);
			}

			foreach (CharacterEntity characterEntity in gameManager.enemyCharacterEntities.ToArray())
			{
				characterEntity.GetComponent<CanvasGroup>().alpha = !targetAttackers ? 0.5f : 1;
				SetCharacterTargetingState(characterEntity, targetAttackers);
			}
		}

		/// <summary>
		/// Closes the prompt and blocker and clears the enemy arrows.
		/// </summary>
		public void HideSelectTargetPanel()
		{
			backgroundBlocker.SetActive(false);
			selectTargetPanel.SetActive(false);

			foreach (CharacterEntity characterEntity in gameManager.enemyCharacterEntities.ToArray())
			{
				SetCharacterTargetingState(characterEntity, false);
			}
		}
		#endregion

		/// <summary>
		/// Clears the battle panels and shows the victory screen with the surviving crew. The
		/// game-over button appears one second later through Invoke, which finds
		/// EnableGameOverButton by name, so renaming that method breaks the call.
		/// </summary>
		public void ShowVictory()
		{
			SingletonManager<SoundManager>.Instance.PlayMusic("Win");

			escapeButton.SetActive(false);
			HidePlayerCrewInfo();
			HideEnemyCrewInfo();
			HideCommandsPanel();

			endPanel.SetActive(true);
			victoryPanel.gameObject.SetActive(true);

			victoryPanel.ShowVictory(gameManager.LivingPlayerCharacters());

			Invoke("EnableGameOverButton", 1);
		}

		/// <summary>
		/// Same sequence as ShowVictory, using the defeat panel and a fixed message passed as
		/// written.
		/// </summary>
		public void ShowDefeat()
		{
			SingletonManager<SoundManager>.Instance.PlayMusic("Loose");

			escapeButton.SetActive(false);
			HidePlayerCrewInfo();
			HideEnemyCrewInfo();
			HideCommandsPanel();

			endPanel.SetActive(true);
			defeatPanel.gameObject.SetActive(true);

			defeatPanel.ShowDefeat("ALL CREW ARE KIA, LETS REGROUP AND TRY AGAIN!", false);
			Invoke("EnableGameOverButton", 1);
		}

		public void EnableGameOverButton()
		{
			gameOverButton.SetActive(true);
		}

		/// <summary>
		/// Backs out of target selection: the commands panel returns, the current crew gets full
		/// alpha and its arrow back, and enemies are dimmed to half.
		/// </summary>
		public void CancelTargeting()
		{
			commandsPanel.SetActive(true);
			HideSelectTargetPanel();
			currentTurnCharacter.GetComponent<CanvasGroup>().alpha = 1;
			SetCharacterTargetingState(currentTurnCharacter, true);
			foreach (CharacterEntity characterEntity in gameManager.enemyCharacterEntities.ToArray())
			{
				characterEntity.GetComponent<CanvasGroup>().alpha = 0.5f;
			}
		}

		/// <summary>
		/// Asks for confirmation with a 3-second countdown. On yes, it fires the hidden join
		/// button's onClick and hides the visible join button and its blocker.
		/// </summary>
		public void PurchaseButtonClicked()
		{
			SingletonManager<SoundManager>.Instance.PlaySound("Click.wav");
			Action<bool> yesAction = delegate (bool ok){
				if (ok)
				{
					victoryPanel.victoryRewardsVIPJoinButtonHidden.GetComponent<Button>().onClick.Invoke();
					victoryPanel.victoryRewardsVIPJoinButton.SetActive(false);
					victoryPanel.victoryRewardsVIPBlocker.SetActive(false);
				}
			};
			ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Monthly Subscription")
			                 , SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Become a Pixel Starships member to gain access to extended storyline, exclusive daily rewards and 50% loot bonuses?"),
			                 yesAction,
			                 SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Yes"),
			                 SingletonManager<LocalizationManager>.Instance.GetLocalizedText("No"), null, 3);
		}

		/// <summary>
		/// Credits the Starbux amount mapped to the store product and reports success through the
		/// error panel: a membership message for subscriptions, and otherwise the amount filled
		/// into the {0} slot.
		/// </summary>
		public void PurchaseCompleted(Product product)
		{
			int sbAmout = SingletonManager<PaymentHelper>.Instance.GetStarbuxAmountForStoreProduct(product);
			SingletonManager<PaymentHelper>.Instance.MakeADeposit(CurrencyType.Starbux, sbAmout);

			ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Purchase Successful")
			               ,string.Format(SingletonManager<LocalizationManager>.Instance.GetLocalizedText(product.definition.type == ProductType.Subscription
			                                                                                              ? "You have successfully subscribed to Monthly Membership!" : "{0} Starbux have been added to your account"), sbAmout));
		}

		public void PurchaseError(Product product, PurchaseFailureReason failReason)
		{
		}
	}
}
