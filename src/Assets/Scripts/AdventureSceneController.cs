/*
 * Runs the adventure scene. A chain of download callbacks loads settings, login, the player's ship
 * and items; then random enemies are rolled and their assets fetched before the background,
 * available crew and enemies are built. The player places crew into the battle lines, and
 * StartAdventure hands control to a coroutine that advances a frame counter and lets each battle
 * entity take turns through the UI manager. Attacks and defense play out by moving entities
 * between the slots of each battle line, with the player and enemy defender fields redirecting
 * attacks. When one side has no living characters, the time limit passes or an escape frame is
 * reached, the battle is finalized and victory rewards or defeat are shown.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System;
using System.Linq;


namespace PixelStarships
{
	/// <summary>
	/// Scene controller for adventure battles. The static missionEvent and missionBattle carry the
	/// mission and its battle record. The instance lists track which character entities exist,
	/// which of them are in the battle, and which game entities the frame loop updates.
	/// </summary>
	public class AdventureSceneController : TempSingleton<AdventureSceneController>
	{
		/// <summary>
		/// Static, so Awake can read it before any instance state exists. It also picks the
		/// background sprite, the time limit and the reward path, and ReturnToMainScene clears it.
		/// </summary>
		public static MissionEvent missionEvent;
        /// <summary>
        /// Battle record that FinalizeBattle stamps with the outcome and passes to the battle
        /// manager. WinResult reads its trophy, mineral and gas results and treats null as zero
        /// there.
        /// </summary>
        public static Battle missionBattle;
        private MissionEvent _event;
        /// <summary>
        /// Mission event used for rewards; when nothing has been assigned, the getter falls back to
        /// scanning eventArray for a root event.
        /// </summary>
        public MissionEvent Event
        {
            get
            {
                if (_event == null)
                {
                    // Stack.ToArray lists items top first, so if several root events are stacked,
                    // the last match (the one pushed earliest) wins. An empty stack, or one with
                    // no root event, leaves the result null and the scan runs again on the next
                    // read.
                    foreach (var parent in eventArray.ToArray())
                    {
                        MissionEvent tempParent = (MissionEvent)parent;
                        // A parent id of 0 is treated as an event with no parent.
                        if (tempParent.ParentMissionEventId == 0)
                            _event = tempParent;
                    }
                }
                return _event;
            }
            set
            {
                _event = value;
            }
        }

		public GameObject eventSystem;
		public GameObject[] canvas;
		public AdventureSceneUIManager uiManager;
		public GameObject background;
		public GameObject viewPort;
		public GameObject mouseTracker;
		public GameObject groundArea;

		/// <summary>
		/// One entry per lane, each holding player and enemy start, attack and defense slots plus
		/// the entity occupying each side. The length sets how many enemies are rolled and how many
		/// crew can join.
		/// </summary>
		public AdventureBattleLines[] battleLines;

		/// <summary>
		/// Crew entities built by the character manager, whether placed in the battle or not; their
		/// IsAlive flags decide defeat.
		/// </summary>
		public List<CharacterEntity> playerCharacterEntities = new List<CharacterEntity>();
		public List<CharacterEntity> enemyCharacterEntities = new List<CharacterEntity>();
		/// <summary>
		/// Entities that will fight: enemies added by CreateEnemies and crew added through
		/// AddCrewToBattle. StartAdventure turns these into battleEntities.
		/// </summary>
		public List<CharacterEntity> battleCharacterEntities = new List<CharacterEntity>();

		/// <summary>
		/// While set, attacks aimed at any player lane are redirected to this entity in the first
		/// line's defense position. It is cleared after it is hit or toggled off.
		/// </summary>
		public CharacterEntity playerDefender;
		public CharacterEntity enemyDefender;

		public bool battleStarted = false;
		public bool enemiesScanned = false;
        /// <summary>
        /// Guard so GoToScene starts only one transition.
        /// </summary>
        private bool changingScenes;

		private SceneViewManager backgroundManager;
		private SpriteManager spriteManager;
		private ShipManager shipManager;
		private UserManager userManager;
		private ItemManager itemManager;
		private RoomManager roomManager;
		private ResearchManager researchManager;
		private CharacterManager characterManager;
		private AnimationManager animationManager;
		private AIManager aiManager;
		private SoundManager soundManager;
		private FileManager fileManager;

        /// <summary>
        /// Battle frame counter. StartAdventure sets it to 1, and UpdateNextFrame compares it with
        /// the time limit and escapeFrame.
        /// </summary>
        public int currentFrame = 0;
        /// <summary>
        /// Entities the frame loop iterates, in the order battleCharacterEntities had when
        /// InitializeBattleObjects ran.
        /// </summary>
        public List<GameEntity> battleEntities = new List<GameEntity>();
        /// <summary>
        /// Rolled in ItemsLoaded and read by DownloadAssets and CreateEnemies, which index it by
        /// battle line.
        /// </summary>
        private List<Character> enemyCharacters = new List<Character>();
        /// <summary>
        /// Frame at which AttemptEscape runs; a value of 0 or less disables the escape check.
        /// </summary>
        public int escapeFrame = -1;

        //Size of the characters
        private float characterScale = 1.3f;

        //Use a stack to hold mission events and keep track of nested events
        public Stack eventArray = new Stack();
        
        /// <summary>
        /// Copies the static mission event into the property and caches the manager singletons
        /// before Start runs. The animation manager is fetched later, in LoginSuccess.
        /// </summary>
        private void Awake()
		{
            Event = missionEvent;
            fileManager = SingletonManager<FileManager>.Instance;
            soundManager = SingletonManager<SoundManager>.Instance;
			spriteManager = SingletonManager<SpriteManager>.Instance;
			backgroundManager = SingletonManager<SceneViewManager>.Instance;
			itemManager = SingletonManager<ItemManager>.Instance;
			roomManager = SingletonManager<RoomManager>.Instance;
			characterManager = SingletonManager<CharacterManager>.Instance;
			userManager = SingletonManager<UserManager>.Instance;
			shipManager = SingletonManager<ShipManager>.Instance;
			aiManager = SingletonManager<AIManager>.Instance;
			researchManager = SingletonManager<ResearchManager>.Instance;
		}
		
		/// <summary>
		/// Begins the load chain. Both branches end in SettingsDownloaded, either as the download
		/// callback or as a direct call reporting success.
		/// </summary>
		private void Start()
		{
			if (!SingletonManager<SystemManager>.Instance.downloaded)
			{
                SimpleManager.DownloadDelegate settingsDownloaded = SettingsDownloaded;
                SingletonManager<SystemManager>.Instance.DownloadSettings(settingsDownloaded);
			}
			else
                SettingsDownloaded(string.Empty, "Settings Already Completed", true);
		}
		
		/// <summary>
		/// Continues only when settings succeeded and the stored ServerSettingVersion equals the
		/// downloaded one. PlayerPrefs.GetFloat returns 0 for a missing key, so without a stored
		/// value a nonzero server version sends the player to the loading scene. A UserId of 0
		/// means no login has happened yet.
		/// </summary>
		public void SettingsDownloaded(string url, string message, bool success, System.Action failAction = null)
		{
			if (success && PlayerPrefs.GetFloat("ServerSettingVersion") == SingletonManager<SystemManager>.Instance.settings.ServerSettingVersion)
			{
				//Call Login
				if (userManager.userLogin.UserId == 0)
				{
                    SimpleManager.DownloadDelegate loginSuccess = LoginSuccess;
                    userManager.DownloadUserLogin(loginSuccess);
				}
				else
				{
					 LoginSuccess(string.Empty, "Login Already Completed", true);
				}
			}
			else
			{
                // Failure or a version mismatch leaves this scene for the loading scene.
                SceneManager.LoadScene("LoadingScene");
			}
		}
		
		/// <summary>
		/// After login, sets up the UI and language, then loads the ship and researches. The cached
		/// ship is reused only if it belongs to the logged-in user. Ship loading continues the
		/// chain in ShipLoaded; the research calls pass no callback, so nothing here waits for
		/// them. A failed login stops the chain.
		/// </summary>
		public void LoginSuccess(string url, string message, bool success, System.Action failAction = null)
		{
			if (success)
			{
                animationManager = SingletonManager<AnimationManager>.Instance;
                uiManager.InitializeUI();

                // An empty language key keeps the current language.
                if (SingletonManager<UserManager>.Instance.user.LanguageKey != string.Empty)
				{
					SingletonManager<LocalizationManager>.Instance.ChangeLanguage(SingletonManager<UserManager>.Instance.user.LanguageKey);
				}

                if (shipManager.playerShip == null || shipManager.playerShip.UserId != userManager.userLogin.UserId)
                {
                    ShipManager.DownloadShipDelegate shipLoaded = ShipLoaded;
                    shipManager.DownloadShip(shipLoaded, userManager.userLogin.UserId, null);
                }
                else
                {
                    ShipLoaded(shipManager.playerShip, string.Empty, "Ship Already Loaded", true);
                }

                //Load Researches
                if (!researchManager.researchDownloaded)
                    researchManager.DownloadResearches(null, null);
                else
                {
                    researchManager.LoadResearches(null);
                }

            }
		}

        /// <summary>
        /// Rolls one random character per battle line from the character design list, scaled to the
        /// player ship level L. Level is drawn from 3L-5 to 3L+2, because integer Random.Range
        /// excludes its maximum, then raised to at least 1. Each stat improvement is drawn from L-5
        /// to L-1 and floored at 0. Example: L = 4 gives levels 7 to 14 and improvements 0 to 3,
        /// with -1 lifted to 0. Requires a loaded playerShip and a nonempty design list.
        /// </summary>
        public List<Character> GetRandomEnemies()
		{
            List<Character> characterList = new List<Character>();
            for(int i = 0; i < battleLines.Length; i++)
            {
                //Populate Character List
                CharacterDesign characterDesign = SingletonManager<CharacterManager>.Instance.characterDesignList[UnityEngine.Random.Range(0, SingletonManager<CharacterManager>.Instance.characterDesignList.Count)];
                Character character = new Character();
                character.CharacterDesignId = characterDesign.CharacterDesignId;
                character.CharacterName = characterDesign.CharacterDesignName;
                //Level, Stats are adjusted based on the Player's ship Level
                int levelAdjustment = SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel * 3;
                character.Level = Mathf.Max(1, UnityEngine.Random.Range(levelAdjustment - 5, levelAdjustment + 3));
                int improvementLow = SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel - 5;
                int improvementHigh = SingletonManager<ShipManager>.Instance.playerShip.ShipDesign.ShipLevel;
                character.HpImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.AttackImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.RepairImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.AbilityImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.StaminaImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.PilotImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.ShieldImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.EngineImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                character.WeaponImprovement = Mathf.Max(0, UnityEngine.Random.Range(improvementLow, improvementHigh));
                foreach (var part in characterDesign.CharacterParts.ToArray())
                    character.parts.Add(part);
                characterList.Add(character);
            }
            return characterList;
		}
        
		
		//Download assets required for the scene
		public void DownloadAssets()
		{
            // Collects the ids this scene needs, queues each stale file that is a battle scene
            // file or matches a collected id, and hands the queue to the UI manager with
            // AssetsLoaded as the callback. soundIdList ends up holding the file ids of sounds, of
            // part sprites and of every sprite in imageIdList, and it is the only list matched
            // against files. Without an event background, a fixed fallback sprite id is used.
            Stack imageIdList = new Stack();
            Stack soundIdList = new Stack();
			Stack fileStack = new Stack();
            //Mission Event background and music
            imageIdList.Push((missionEvent != null && missionEvent.BackgroundSpriteId != 0) ? missionEvent.BackgroundSpriteId : 2364);
            //Enemy profile picture & character parts
            foreach (var enemy in enemyCharacters.ToArray())
            {
                imageIdList.Push(enemy.CharacterDesign.ProfileSpriteId);
                soundIdList.Push(enemy.CharacterDesign.TapSoundFileId);
                soundIdList.Push(enemy.CharacterDesign.ActionSoundFileId);
                foreach (var part in enemy.parts)
                {
                    // Part sprites are added by image file id directly, so they skip the
                    // sprite-to-file conversion below.
                    soundIdList.Push(part.ActionBorderSprite.ImageFileId);
                    soundIdList.Push(part.ActionSprite.ImageFileId);
                    soundIdList.Push(part.StandardBorderSprite.ImageFileId);
                    soundIdList.Push(part.StandardSprite.ImageFileId);
                }
            }
            // Sprite ids are converted to image file ids through the sprite manager so they can be
            // compared with File.Id below.
            foreach (int spriteId in imageIdList.ToArray())
            {
                soundIdList.Push(spriteManager.GetSpriteById(spriteId).ImageFileId);
            }
            //Add sprite and sounds to be downloaded list
            foreach (File file in fileManager.fileList.ToArray())
            {
                // A file is stale when it is missing on disk or its cached date is older than
                // DateUpdated; up-to-date files are skipped in both branches.
                string path = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/AssetFiles/" + file.AwsFilename;
                DateTime cachedDownloadDate = SingletonManager<AssetFileManager>.Instance.GetLastModifiedDateOfFile(path);
                if (!System.IO.File.Exists(path) || cachedDownloadDate < file.DateUpdated)
                {
                    // Stale battle scene files are queued without checking the id list.
                    if (file.FileDownloadCategory == FileDownloadCategory.BattleScene)
                        fileStack.Push(file);
                    else
                    { //Download if they are Images or Sounds
                        // The break stops at the first match, so a file is queued once even if its
                        // id was collected several times.
                        foreach (int fileId in soundIdList.ToArray())
                        {
                            if (file.Id == fileId)
                            {
                                fileStack.Push(file);
                                break;
                            }
                        }
                    }
                }
            }
            //Download the files
			{
                SimpleManager.GenericDelegate assetsLoaded = AssetsLoaded;
                uiManager.DownloadAssetFiles(fileStack, assetsLoaded);
			}
		}
	
		/// <summary>
		/// Builds the scene once the files are in place. CreateEnemies indexes enemyCharacters, so
		/// it relies on ItemsLoaded having rolled them first.
		/// </summary>
		public void AssetsLoaded()
		{
			CreateBackground();
			CreateAvailableCrew();
			CreateEnemies();
		}
		
		/// <summary>
		/// Links each crew character to the ship and stores the ship as the player's. It then
		/// downloads items, or reuses ship.itemList when items were already downloaded. A failure
		/// stops the chain.
		/// </summary>
		public void ShipLoaded(Ship ship, string url, string message, bool success, System.Action failAction = null)
		{
			if (success)
			{
				foreach (Character character in ship.Characters.ToArray())
				{
                    character.InitializeCharacter();
                    character.ship = ship;
				}
				shipManager.playerShip = ship;

                if (!itemManager.downloaded)
                {
                    SimpleManager.DownloadListDelegate<Item> itemsLoaded = ItemsLoaded;
                    itemManager.DownloadItems(itemsLoaded, null);
                }
                else
                {
                    ItemsLoaded(ship.itemList, string.Empty, "Items Already Loaded", true);
                }
            }
		}

        /// <summary>
        /// Marks items as downloaded, points each item of the player ship back at the ship, stores
        /// the list on the ship and rolls the enemies. It then waits for the scene to become active
        /// before downloading assets. A failure only logs a warning, so the scene stays unbuilt.
        /// </summary>
        public void ItemsLoaded(List<Item> itemList, string url, string message, bool success, System.Action failAction = null)
        {
            if (success)
            {
                itemManager.downloaded = true;
                Ship playerShip = shipManager.playerShip;
                foreach (Item item in itemList.ToArray())
                {
                    if (item.ShipId == playerShip.ShipId)
                        item.ship = playerShip;
                }
                playerShip.itemList = itemList;
                //Generate the enemies
                enemyCharacters = GetRandomEnemies();
                StartCoroutine(CheckSceneActive());
            }
            else
                Debug.LogWarning("LoadItems Failed: " + message);
        }

        /// <summary>
        /// Checks once per Unity frame until the active scene is AdventureScene.
        /// </summary>
        public IEnumerator CheckSceneActive()
        {
            while (SceneManager.GetActiveScene().name != "AdventureScene") //Wait for the scene to actually load
                yield return null;
            // The event system is enabled only now, so input waits for the scene to be active.
            eventSystem.SetActive(true);
            DownloadAssets();
        }

		/// <summary>
		/// Asks the character manager to build crew entities for the player ship under the
		/// inventory list, with clicks going to the UI manager. CrewCreated receives the result.
		/// </summary>
		public void CreateAvailableCrew()
		{
			CharacterManager.CrewButtonClickDelegate crewSelectCallback = uiManager.CrewMouseEvent;
			CharacterManager.AdventureCrewsDelegate crewCreated = CrewCreated;
			characterManager.InitializeAdventureCrew(crewSelectCallback, shipManager.playerShip, uiManager.inventoryCharacterList, crewCreated);
		}
		
		/// <summary>
		/// Replaces the player entity list with the created crew, then fades in the viewport.
		/// </summary>
		public void CrewCreated(List<CharacterEntity> adventureCharacterEntities)
		{
			playerCharacterEntities = adventureCharacterEntities;
            Singleton<SharedManager>.Instance.FadePanel(viewPort, 1.0f, 0.5f, true);
			uiManager.CrewCreated();
		}
		
		/// <summary>
		/// Chooses the event background or the same fallback id that DownloadAssets queued. The
		/// BackgroundScroller material is instantiated, so changes to it stay on this copy and do
		/// not reach the loaded resource.
		/// </summary>
		public void CreateBackground()
		{
            Sprite backgroundSprite = spriteManager.GetSpriteById((missionEvent != null && missionEvent.BackgroundSpriteId != 0) ? missionEvent.BackgroundSpriteId : 2364);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(background.GetComponent<Image>(), backgroundSprite);
            background.GetComponent<Image>().material = UnityEngine.Object.Instantiate(Resources.Load("BackgroundScroller")) as Material;
            Singleton<SharedManager>.Instance.FadeMaterial(background, 1.0f, 0.5f, true);
        }

		/// <summary>
		/// Creates one enemy entity per battle line from enemyCharacters and places it in that
		/// line's enemy start slot. Enemies start hidden: parts are tinted black and the level
		/// reads ?? until RevealEnemies.
		/// </summary>
		public void CreateEnemies()
		{
            for (int i = 0; i < battleLines.Length; i++)
            {
                //Create character entity based on character
                Character character = enemyCharacters[i];
                character.InitializeCharacter();
                CharacterManager.CrewButtonClickDelegate crewSelectCallback = uiManager.CrewMouseEvent;
                CharacterEntity characterEntity = SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(null, battleLines[i].enemyStartSlot, character, crewSelectCallback, false);

                characterEntity.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
                characterEntity.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
                characterEntity.GetComponent<RectTransform>().pivot = new UnityEngine.Vector2(0.5f, 0.0f);

                characterEntity.transform.localPosition = UnityEngine.Vector3.zero;
                // A negative x scale mirrors the enemy. The bar frame's own -1 cancels the
                // parent's flip, so its contents are not mirrored.
                characterEntity.transform.localScale = new Vector3(-characterScale, characterScale, 1.0f);
                characterEntity.barFrame.transform.localScale = new Vector3(-1, 1, 1);
                characterEntity.Scale = characterEntity.transform.localScale;
                characterEntity.Position = new Vector2Double(0, 0);
                characterEntity.groundCircle.SetActive(true);
                characterEntity.inBattle = true;

                characterEntity.SetBarColor(Color.red);
                characterEntity.SetLevelUpIconState(false);
                characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.Red);
                characterEntity.SetGroundCircleColor(Color.red);
                characterEntity.ApplyGroupColor();
                characterEntity.Status = CharacterStatus.Stand;
                characterEntity.Hp = characterEntity.MaxHp;
                characterEntity.ResizeGameObject();
                characterEntity.SetPartsColor(Color.black);
                characterEntity.UpdateUI();
                // The level stays hidden here; RevealEnemies replaces it with the real value.
                characterEntity.barText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LV") + ":??";
                //Add to Enemy Character Entities
                battleLines[i].enemySlotEntity = characterEntity;
                enemyCharacterEntities.Add(characterEntity);
                battleCharacterEntities.Add(characterEntity);
            }
        }

		/// <summary>
		/// Shows enemy parts in white and their real level, then sets enemiesScanned.
		/// </summary>
		public void RevealEnemies()
		{
            foreach (var entity in enemyCharacterEntities.ToArray())
            {
                entity.SetPartsColor(Color.white);
                entity.barText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LV") + ":" + entity.Character.Level;
            }
            enemiesScanned = true;
		}

		/// <summary>
		/// Puts the crew entity into the first line whose player slot is free, at the same scale as
		/// enemies but unmirrored. If every line is full, the entity is left where it is, but the
		/// start panel is still refreshed.
		/// </summary>
		public void AddCrewToBattle(CharacterEntity characterEntity)
		{
            for (int i = 0; i < battleLines.Length; i++)
            {
                if (battleLines[i].playerSlotEntity == null)
                {
                    battleLines[i].playerSlotEntity = characterEntity;
                    characterEntity.transform.SetParent(battleLines[i].playerStartSlot.transform);
                    characterEntity.GetComponent<RectTransform>().anchorMin = new UnityEngine.Vector2(0.5f, 0.5f);
                    characterEntity.GetComponent<RectTransform>().anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
                    characterEntity.GetComponent<RectTransform>().pivot = new UnityEngine.Vector2(0.5f, 0.0f);

                    characterEntity.transform.localPosition = UnityEngine.Vector3.zero;
                    // A positive x scale keeps crew facing the opposite way from the mirrored
                    // enemies.
                    characterEntity.transform.localScale = new Vector3(characterScale, characterScale, 1.0f);
                    characterEntity.Scale = characterEntity.transform.localScale;
                    characterEntity.Position = new Vector2Double(0, 0);
                    characterEntity.groundCircle.SetActive(true);
                    characterEntity.inBattle = true;

                    characterEntity.SetBarColor(Color.green);
                    characterEntity.SetLevelUpIconState(false);
                    characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.Green);
                    characterEntity.SetGroundCircleColor(Color.green);
                    characterEntity.ApplyGroupColor();
                    characterEntity.Status = CharacterStatus.Stand;
                    characterEntity.Hp = characterEntity.MaxHp;
                    characterEntity.ResizeGameObject();
                    characterEntity.UpdateUI();
                    //Add to Player Character Entities
                    battleCharacterEntities.Add(characterEntity);
                    break;
                }
            }
            uiManager.UpdateAdventureStartPanel();
        }

		/// <summary>
		/// Removes the entity from the battle list and its slot, returns it to the inventory list
		/// with unit scale and default state, then closes the gap so the filled player slots stay
		/// contiguous from the first line.
		/// </summary>
		public void RemoveCrewFromBattle(CharacterEntity characterEntity)
		{
            battleCharacterEntities.Remove(characterEntity);
            //Remove from player bracket
            for (int i = 0; i < battleLines.Length; i++)
            {
                if (battleLines[i].playerSlotEntity == characterEntity)
                {
                    battleLines[i].playerSlotEntity = null;
                    // Moving it back under the inventory list returns it to the selectable crew.
                    characterEntity.transform.SetParent(uiManager.inventoryCharacterList.transform);
                    characterEntity.transform.localScale = UnityEngine.Vector3.one;
                    characterEntity.transform.localPosition = UnityEngine.Vector3.zero;
                    characterEntity.Scale = characterEntity.transform.localScale;
                    characterEntity.Position = new Vector2Double(0, 0);
                    characterEntity.inBattle = false;
                    characterEntity.SetCharacterPartBorderColor(CharacterPartBorderColor.Black);
                    characterEntity.ApplyGroupColor();
                    characterEntity.ResetToDefault();
                    characterEntity.UpdateUI();
                    break;
                }
            }
            
            // One pass moves each occupant into an empty slot just before it, which closes a
            // single gap. Example with three lines: removing A from [A, B, C] gives [_, B, C],
            // then [B, _, C], then [B, C, _].
            for (int i = 0; i < battleLines.Length - 1; i++)
            {
                if (battleLines[i].playerSlotEntity == null && battleLines[i + 1].playerSlotEntity != null)
                {
                    battleLines[i].playerSlotEntity = battleLines[i + 1].playerSlotEntity;
                    battleLines[i + 1].playerSlotEntity = null;
                    battleLines[i].playerSlotEntity.transform.SetParent(battleLines[i].playerStartSlot.transform);
                    battleLines[i].playerSlotEntity.transform.localPosition = UnityEngine.Vector3.zero;
                    battleLines[i].playerSlotEntity.transform.localScale = new Vector3(characterScale, characterScale, 1.0f);
                    battleLines[i].playerSlotEntity.Scale = battleLines[i].playerSlotEntity.transform.localScale;
                    battleLines[i].playerSlotEntity.Position = new Vector2Double(0, 0);
                }
            }

			uiManager.UpdateAdventureStartPanel();
		}
		
		/// <summary>
		/// Clearing the static event means Awake finds no event the next time this scene loads.
		/// </summary>
		public void ReturnToMainScene()
		{
            missionEvent = null;
            GoToScene("MainScene");
        }

		/// <summary>
		/// Goes to a scene.
		/// </summary>
		public void GoToScene(string scene)
		{
			// Once a transition has started, later calls are ignored.
			if(!changingScenes)
			{
				changingScenes = true;
				StartCoroutine(GoToSceneCoroutine(scene));
			}
		}
		
		/// <summary>
		/// Goes to a scene.
		/// </summary>
		public IEnumerator GoToSceneCoroutine(string scene)
		{
            // Loads the next scene additively while the viewport, UI layers and background fade
            // over half a second. It waits one second, then passes the pending load operation to
            // the shared manager to finish the switch.
            Configuration.sceneTransitioning = true;
            EasyTTSUtil.StopSpeech();
            AsyncOperation operation = SceneManager.LoadSceneAsync(scene, LoadSceneMode.Additive);
            Singleton<SharedManager>.Instance.FadePanel(viewPort, 0, 0.5f, false);
            uiManager.FadeUILayers(0.5f);
            Singleton<SharedManager>.Instance.FadeImage(background, 0, 0.5f, false);
            yield return new WaitForSeconds(1);
            //Load the new scene
            Singleton<SharedManager>.Instance.ChangeScene(scene, operation);
        }

		/// <summary>
		/// Starts the battle. InitializeBattleObjects must run before
		/// PrepareCharactersForAdventure, because AddBattleEntity resets manualTargeting to false
		/// and the preparation step then sets it to true for player characters.
		/// </summary>
		public void StartAdventure()
		{
            SingletonManager<BattleManager>.Instance.isAdventureBattle = true;
            //Try to scan Enemies
            RevealEnemies();
            //Create Game Objects from entities
            currentFrame = 1;
            InitializeBattleObjects();
            PrepareCharactersForAdventure();
            battleStarted = true;
            StartCoroutine(FrameHandler(0.025f));
        }

		/// <summary>
		/// Marks every crew entity dead, then revives only those in the battle, so crew left in the
		/// inventory count as dead for the win and loss checks. Each fighter gets a random starting
		/// cooldown between a quarter of and its full AdventureActionCooldownTime, so first turns
		/// are spread out. An OwnerShipId of 0 is treated as an enemy, which is AI controlled.
		/// </summary>
		public void PrepareCharactersForAdventure()
		{
            foreach (CharacterEntity entity in playerCharacterEntities.ToArray())
                entity.IsAlive = false;
            foreach (CharacterEntity entity in battleCharacterEntities.ToArray())
            {
                entity.IsAlive = true;
                entity.Status = CharacterStatus.Move;
                entity.adventureActionCooldownTimer = UnityEngine.Random.Range(entity.AdventureActionCooldownTime / 4, entity.AdventureActionCooldownTime);
                if (entity.Character.OwnerShipId == 0) //Enemy characters are AI controlled
                    entity.manualTargeting = false;
                else //Player characters use commands
                    entity.manualTargeting = true;
                entity.UpdateUI();
            }
        }

		/// <summary>
		/// Rebuilds battleEntities from battleCharacterEntities.
		/// </summary>
		public void InitializeBattleObjects()
		{
            //Clear out the lists
            battleEntities.Clear();
            //Iterate through player and enemy character entities and create game objects for them
            foreach (CharacterEntity entity in battleCharacterEntities.ToArray())
                AddBattleEntity(entity);
		}

		/// <summary>
		/// Resets the manual item, power and targeting flags before adding the entity.
		/// </summary>
		public void AddBattleEntity(GameEntity obj)
		{
            //Make sure everything is set to automatic
            obj.manualItem = false;
            obj.manualPower = false;
            obj.manualTargeting = false;
            //Add to list
            battleEntities.Add(obj);
		}

        /// <summary>
        /// Ticks every interval seconds and runs one battle frame whenever the accumulated time
        /// reaches 1 / FrameSize. Example: FrameSize 20 gives 0.05 s frames, so a frame runs on
        /// every second 0.025 s tick. Subtracting frameTime, rather than resetting to zero, carries
        /// leftover time into the next frame. Each frame is awaited, so slow turns delay later
        /// ticks. The loop stops once battleStarted is false.
        /// </summary>
        public IEnumerator FrameHandler(float interval = 0.025f)
        {
            float timeElapsed = 0f;
            float frameTime = 1f / SingletonManager<BattleManager>.Instance.FrameSize;
            yield return new WaitForSeconds(interval);
            while (battleStarted) //Loop until the battle has ended
            {
                timeElapsed += interval;
                if (timeElapsed >= frameTime)
                {
                    yield return StartCoroutine(UpdateNextFrame());
                    timeElapsed -= frameTime;
                }
                yield return new WaitForSeconds(interval);
            }
        }
        /// <summary>
        /// Runs one battle frame. Every entity gets its passive status check. Paused entities spend
        /// one pause count and show the stun animation; the others run turns through the UI
        /// manager, one per Unity frame, for as long as AdventureCheck allows. The end check runs
        /// after each entity, so the frame stops as soon as one side is wiped out.
        /// </summary>
        public IEnumerator UpdateNextFrame()
        {
            // A nonzero mission TimeLimit counts battle frames; once currentFrame passes it, the
            // player loses.
            int timeLimit = (missionEvent != null) ? missionEvent.TimeLimit : 0;
            if (timeLimit != 0 && currentFrame > timeLimit)
            {
                battleStarted = false;
                PlayerDefeated();
                yield break;
            }
            //Escape
            if (currentFrame >= escapeFrame && escapeFrame > 0)
            {
                AttemptEscape();
                yield break;
            }
            //Update Entities
            foreach (var battleEntity in battleEntities.ToArray())
            { //Handle status effects that don't remove time
                battleEntity.PassiveStatusCheck();
                // Example: a pauseCount of 2 skips this entity's turns for two battle frames.
                if (battleEntity.pauseCount > 0) //Entity is frozen in place
                {
                    battleEntity.pauseCount--;
                    battleEntity.SetStunAnimation(true);
                }
                else
                {
                    battleEntity.SetStunAnimation(false);
                    //Only run while all id's between current frame and turn retract are known actions
                    while (battleEntity.AdventureCheck())
                    {
                        // Entities come from battleCharacterEntities, so the cast yields a
                        // character entity.
                        uiManager.RunAdventureTurn(battleEntity as CharacterEntity);
                        yield return null;
                    }
                }
                //Check battle ended
                if (BattleEnded())
                {
                    battleStarted = false;
                    break;
                }
            }
            // The counter also advances when the battle ends partway through the frame; the time
            // limit and escape branches return before reaching it.
            currentFrame++;
        }

        /// <summary>
        /// Loss is checked before victory, so if both sides are empty at once the result is a
        /// defeat. On victory, each living crew member gains a tenth of the user's trophies as XP,
        /// capped at GetXPRequired for the next level. Example: 250 trophies give 25 XP; with a cap
        /// of 100 and 90 XP, the character ends at 100.
        /// </summary>
        public bool BattleEnded()
        {
            if (LivingPlayerCharacters().Count == 0) //Loss
            {
                PlayerDefeated();
                return true;
            }
            else if (LivingEnemyCharacters().Count == 0) //Victory
            {
                FinalizeBattle(OutcomeType.AttackerWon);
                // Max with 0 keeps the reward from going negative if the trophy count is below
                // zero.
                int xpReward = Mathf.Max(0, SingletonManager<UserManager>.Instance.user.Trophy / 10);
                foreach (var entity in LivingPlayerCharacters())
                {
                    int requireXp = SingletonManager<CharacterManager>.Instance.GetXPRequired(entity.Character.Level + 1, entity.Character.CharacterDesign.Rarity);
                    entity.Character.Xp = Mathf.Min(requireXp, entity.Character.Xp + xpReward);
                }
                uiManager.ShowVictory();
                WinResult();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Escaping ends the battle the same way as a defeat.
        /// </summary>
        public void AttemptEscape()
		{
            battleStarted = false;
            PlayerDefeated();
        }

        /// <summary>
        /// Stamps missionBattle with the outcome and finalizes it with an empty command list;
        /// missionBattle must be set before a battle ends.
        /// </summary>
        public void FinalizeBattle(OutcomeType outcomeType)
        {
            missionBattle.OutcomeType = outcomeType;
            SingletonManager<BattleManager>.Instance.FinaliseBattle(missionBattle, 0, "<UserCommands><Commands></Commands></UserCommands>");
        }

        /// <summary>
        /// Records a defender win, kills each crew entity still alive and shows the defeat screen.
        /// </summary>
        public void PlayerDefeated()
        {
            FinalizeBattle(OutcomeType.DefenderWon);
            //Kill all player entities
            foreach (CharacterEntity characterEntity in playerCharacterEntities.ToArray())
            {
                if (characterEntity.IsAlive)
                {
                    characterEntity.CharacterDie();
                }
            }
            uiManager.ShowDefeat();
        }

        /// <summary>
        /// Picks a random living opponent and moves toward it. A character whose ship is set is
        /// treated as the player's and targets enemies; the others target crew. With no opponent
        /// alive, nothing happens.
        /// </summary>
        public void GiveCharacterRandomCommand(CharacterEntity characterEntity)
		{
            List<CharacterEntity> opponentList;
            if (characterEntity.Character.ship != null)
                opponentList = LivingEnemyCharacters();
            else
                opponentList = LivingPlayerCharacters();
            if (opponentList.Count > 0)
            {
                CharacterEntity attackTarget = opponentList[UnityEngine.Random.Range(0, opponentList.Count)];
                MoveCharacterToAttackTarget(characterEntity, attackTarget);
            }
        }

        /// <summary>
        /// Crew not placed in the battle were marked dead by PrepareCharactersForAdventure, so they
        /// are left out.
        /// </summary>
        public List<CharacterEntity> LivingPlayerCharacters()
		{
            List<CharacterEntity> aliveCharacterEntities = new List<CharacterEntity>();
            foreach (CharacterEntity characterEntity in playerCharacterEntities.ToArray())
            {
                if (characterEntity.IsAlive)
                    aliveCharacterEntities.Add(characterEntity);
            }
            return aliveCharacterEntities;
        }
		
		public List<CharacterEntity> LivingEnemyCharacters()
		{
			List<CharacterEntity> aliveCharacterEntities = new List<CharacterEntity>();
			foreach (CharacterEntity characterEntity in enemyCharacterEntities.ToArray())
			{
				if (characterEntity.IsAlive)
					aliveCharacterEntities.Add(characterEntity);
			}
			return aliveCharacterEntities;
		}

		/// <summary>
		/// Reparents the entity under the slot while keeping its local scale, tweens it linearly to
		/// the slot position over 0.5 s (keeping its own z), then runs endAction. A dead entity
		/// does not move, but endAction still fires after the same 0.5 s, so callback chains
		/// continue.
		/// </summary>
		public void MoveCharacterToSlot(CharacterEntity characterEntity, GameObject slot, System.Action endAction = null)
		{
			if (characterEntity.IsAlive)
			{
                //Reparent to keep the same local scale
                UnityEngine.Vector3 scale = characterEntity.transform.localScale;
                characterEntity.transform.SetParent(slot.transform);
                characterEntity.transform.localScale = scale;

                //Perform based on automatic type with time velocity
                Queue<System.Action> actionQueue = new Queue<System.Action>();
                // The move is built as an action in actionQueue, which CompileAndRunActions runs
                // before endAction.
                System.Action moveAction = new System.Action(() => Singleton<SharedManager>.Instance.
                    MoveToAction(actionQueue, characterEntity.gameObject, new UnityEngine.Vector3(slot.transform.position.x,
                    slot.transform.position.y, characterEntity.transform.position.z), 0.5f, "time", "linear", false));
                Singleton<SharedManager>.Instance.CompileAndRunActions(actionQueue, moveAction, endAction);
			}
			else if (endAction != null)
				Singleton<SharedManager>.Instance.DelayAction(endAction, 0.5f);
		}

        /// <summary>
        /// Sends the attacker to the attack slot of the target's lane and starts combat on arrival.
        /// If the target's side has a defender, the attacker goes to the first line's attack slot
        /// and hits the defender instead. If the target is in no lane, nothing moves and no
        /// callback runs.
        /// </summary>
        public void MoveCharacterToAttackTarget(CharacterEntity characterEntity, GameEntity attackTarget)
		{
			for (int i = 0; i < battleLines.Length; i++)
			{
				// Player targets are approached from the enemy attack slot, and enemy targets from
				// the player attack slot.
				if (battleLines[i].playerSlotEntity == attackTarget)
				{
                    if (playerDefender == null)
                    {
                        System.Action MoveToDefenderEnd = new System.Action(() =>
                        {
                            PrepareEntitiesForCombatAction(characterEntity, attackTarget);
                        });
                        MoveCharacterToSlot(characterEntity, battleLines[i].enemyAttackSlot, MoveToDefenderEnd);
                    }
                    else
                    {
                        System.Action MoveToDefenderEnd = new System.Action(() =>
                        {
                            PrepareEntitiesForCombatAction(characterEntity, playerDefender);
                        });
                        MoveCharacterToSlot(characterEntity, battleLines[0].enemyAttackSlot, MoveToDefenderEnd);
					}
					break;
				}
				else if (battleLines[i].enemySlotEntity == attackTarget)
				{
                    if (enemyDefender == null)
                    {
                        System.Action MoveToDefenderEnd = new System.Action(() =>
                        {
                            PrepareEntitiesForCombatAction(characterEntity, attackTarget);
                        });
                        MoveCharacterToSlot(characterEntity, battleLines[i].playerAttackSlot, MoveToDefenderEnd);
                    }
                    else
                    {
                        System.Action MoveToDefenderEnd = new System.Action(() =>
                        {
                            PrepareEntitiesForCombatAction(characterEntity, enemyDefender);
                        });
                        MoveCharacterToSlot(characterEntity, battleLines[0].playerAttackSlot, MoveToDefenderEnd);
                    }
					break;
				}
			}
		}

        /// <summary>
        /// Toggles defense. For the current defender of either side, it clears the role, sends the
        /// entity back to its start slot, starts its wait action and clears the UI's current turn
        /// character. Any other entity moves to its side's defense slot in the first line and takes
        /// the role. The side is decided by membership in playerCharacterEntities.
        /// </summary>
        public void SetCharacterToDefend(CharacterEntity defenderEntity)
		{
            if (playerDefender == defenderEntity)
            {
                playerDefender = null;
                System.Action ReturnToStart = new System.Action(() =>
                {
                    defenderEntity.AdventureWaitAction();
                    uiManager.currentTurnCharacter = null;
                });
                ReturnCharacterToStartPosition(defenderEntity, ReturnToStart);
            }
            else if (enemyDefender == defenderEntity)
            {
                enemyDefender = null;
                System.Action ReturnToStart = new System.Action(() =>
                {
                    defenderEntity.AdventureWaitAction();
                    uiManager.currentTurnCharacter = null;
                });
                ReturnCharacterToStartPosition(defenderEntity, ReturnToStart);
            }
            else
			{
                System.Action MoveToCenterEnd = new System.Action(() =>
                {
                    uiManager.CharacterActionDone(defenderEntity);
                });
                if (playerCharacterEntities.Contains(defenderEntity))
                {
                    MoveCharacterToSlot(defenderEntity, battleLines[0].playerDefenseSlot, MoveToCenterEnd);
                    // The role is assigned as soon as the move starts, not when it finishes.
                    playerDefender = defenderEntity;
                }
                else
                {
                    MoveCharacterToSlot(defenderEntity, battleLines[0].enemyDefenseSlot, MoveToCenterEnd);
                    enemyDefender = defenderEntity;
                }
            }
		}

		/// <summary>
		/// Moves attacker and target under groundArea and restores their local scales, which
		/// SetParent would otherwise adjust to keep the world scale. It then plays the attack. When
		/// the attack finishes, the attacker returns to its start slot; a defender that was hit
		/// also returns and loses its role. Each returning entity reports CharacterActionDone to
		/// the UI manager.
		/// </summary>
		public void PrepareEntitiesForCombatAction(CharacterEntity attackerEntity, GameEntity targetEntity)
		{
            UnityEngine.Vector3 attackerLocalScale = attackerEntity.transform.localScale;
            UnityEngine.Vector3 targetLocalScale = targetEntity.transform.localScale;

            attackerEntity.transform.SetParent(groundArea.transform);
            attackerEntity.transform.localScale = attackerLocalScale;
            targetEntity.transform.SetParent(groundArea.transform);
            targetEntity.transform.localScale = targetLocalScale;

            System.Action actionDone = new System.Action(delegate ()
            {
                System.Action ReturnToStart = new System.Action(() =>
                {
                    uiManager.CharacterActionDone(attackerEntity);
                });
                ReturnCharacterToStartPosition(attackerEntity, ReturnToStart);
                if (playerDefender == targetEntity)
                {
                    System.Action ReturnDefenderToStart = new System.Action(() =>
                    {
                        uiManager.CharacterActionDone(targetEntity as CharacterEntity);
                    });
                    ReturnCharacterToStartPosition(targetEntity as CharacterEntity, ReturnDefenderToStart);
                    // Clearing the role lets later attacks reach their chosen targets again.
                    playerDefender = null;
                }
                else if (enemyDefender == targetEntity)
                {
                    System.Action ReturnDefenderToStart = new System.Action(() =>
                    {
                        uiManager.CharacterActionDone(targetEntity as CharacterEntity);
                    });
                    ReturnCharacterToStartPosition(targetEntity as CharacterEntity, ReturnDefenderToStart);
                    enemyDefender = null;
                }
            });
            attackerEntity.AdventureAttackAction(targetEntity, actionDone);
		}

		/// <summary>
		/// Finds the entity's lane, checking the player slot before the enemy slot, and moves it
		/// back to that start slot. Unlike MoveCharacterToSlot's delayed callback, a dead entity
		/// here gets no callback at all, and neither does an entity found in no lane.
		/// </summary>
		public void ReturnCharacterToStartPosition(CharacterEntity characterEntity, System.Action endAction)
		{
			if (characterEntity.IsAlive)
			{
				for (int i = 0; i < battleLines.Length; i++)
				{
					if (battleLines[i].playerSlotEntity == characterEntity)
					{
						MoveCharacterToSlot(characterEntity, battleLines[i].playerStartSlot, endAction);
						break;
					}
					if (battleLines[i].enemySlotEntity == characterEntity)
					{
						MoveCharacterToSlot(characterEntity, battleLines[i].enemyStartSlot, endAction);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Applies victory rewards to the local user and ship. Trophies come from missionBattle.
		/// Mineral and gas results are added only when there is no event, but both totals are
		/// clamped to ship capacity either way. An event also pays its StarbuxReward, marks a
		/// single-play mission as completed once, and grants its item rewards through EventReward.
		/// </summary>
		public void WinResult()
		{
            Battle battle = missionBattle;

            // add the trophies
            SingletonManager<UserManager>.Instance.user.Trophy += (battle != null ? battle.WinTrophyResult : 0);
            // add minerals
            Item mineralItem = SingletonManager<ShipManager>.Instance.playerShip.GetItemByKey("Mineral");
            if (mineralItem != null)
            {
                // Event is the property, so it may fall back to the root event in eventArray even
                // when missionEvent is null.
                if (Event == null)
                    mineralItem.Quantity += (battle != null ? battle.WinMineralsResult : 0);
                mineralItem.Quantity = Mathf.Min(SingletonManager<ShipManager>.Instance.playerShip.MineralCapacity, mineralItem.Quantity);
            }
            // add gas
            Item gasItem = SingletonManager<ShipManager>.Instance.playerShip.GetItemByKey("Gas");
            if (gasItem != null)
            {
                if (Event == null)
                    gasItem.Quantity += (battle != null ? battle.WinGasResult : 0);
                gasItem.Quantity = Mathf.Min(SingletonManager<ShipManager>.Instance.playerShip.GasCapacity, gasItem.Quantity);
            }
            if (Event != null && Event.StarbuxReward > 0)
                SingletonManager<UserManager>.Instance.user.Credits += Event.StarbuxReward;

            uiManager.victoryPanel.AnimateVictoryRewards(SingletonManager<ShipManager>.Instance.playerShip.TotalMinerals, SingletonManager<ShipManager>.Instance.playerShip.TotalGas,
                0, 0, missionBattle, missionEvent);

            if (Event != null)
            {
                MissionDesign thisMission = SingletonManager<MissionManager>.Instance.GetMissionDesignById(Event.MissionDesignId);
                if (thisMission.IsSinglePlay && !SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Contains(thisMission.MissionDesignId))
                    SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Add(thisMission.MissionDesignId);
                EventReward(Event);
            }
            // Replays leave the outcome as it is.
            if (battle != null && !battle.isReplay)
            {
                battle.OutcomeType = OutcomeType.AttackerWon;
            }
        }
        
        /// <summary>
        /// For each of the two reward slots with a positive design id, adds the quantity to the
        /// ship's item of that design and clamps it to the ship's capacity for that item type and
        /// rank. Example: 80 owned plus a reward of 50 with capacity 100 gives 100. The ship must
        /// already hold an item of that design.
        /// </summary>
        public void EventReward(MissionEvent thisEvent)
        {
            if (thisEvent.RewardItemDesignId1 > 0)
            {
                Item reward1 = SingletonManager<ShipManager>.Instance.playerShip.GetItemByItemDesignId(thisEvent.RewardItemDesignId1);
                reward1.Quantity += thisEvent.RewardItemQuantity1;
                int maxCapacity = SingletonManager<ShipManager>.Instance.playerShip.GetCapacityOfItem(reward1.ItemDesign.ItemType, reward1.ItemDesign.Rank);
                reward1.Quantity = Mathf.Min(reward1.Quantity, maxCapacity);
            }
            if (thisEvent.RewardItemDesignId2 > 0)
            {
                Item reward2 = SingletonManager<ShipManager>.Instance.playerShip.GetItemByItemDesignId(thisEvent.RewardItemDesignId2);
                reward2.Quantity += thisEvent.RewardItemQuantity2;
                int maxCapacity = SingletonManager<ShipManager>.Instance.playerShip.GetCapacityOfItem(reward2.ItemDesign.ItemType, reward2.ItemDesign.Rank);
                reward2.Quantity = Mathf.Min(reward2.Quantity, maxCapacity);
            }
        }
    }
}
