/*
 * Runs a two-ship battle frame by frame as a singleton component, and wraps the battle service
 * requests around it. StartBattle resets per-battle state, registers ship, room, lift and
 * character entities in battleObjects, loads recorded commands and starts FrameHandler, which
 * calls UpdateNextFrame at FRAME_SIZE frames per second of unpaused time. Each frame applies
 * commands due on that frame, steps battleObjects, craftObjects and missileObjects, and checks the
 * time limit and escape frame. Every ending path funnels into StopBattle, which reports the
 * outcome and calls ResetBattle. In debug mode, SyncTestFrame compares local state with
 * server-computed frames and keeps the frame loop paused until a check passes or its retries run
 * out.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PixelStarships
{
    public class BattleManager : SingletonManager<BattleManager>
    {
        /// <summary>
        /// Frames simulated per second of battle time at modifier 1. FrameHandler paces with it,
        /// and UpdateNextFrame divides the frames left by it to show seconds, so 7200 frames left
        /// shows 180.
        /// </summary>
        public static readonly int FRAME_SIZE = 40;
        /// <summary>
        /// In debug mode, how many frames run between sync checks. StartBattle resets it to 1, and
        /// any value above 1 makes FrameHandler set frameSkipping, which turns off sounds and
        /// effects.
        /// </summary>
        public static int debugFrameSkips = 1;
        /// <summary>
        /// Scales the frame rate. FrameHandler rereads it on every pass, so setting 2 mid-battle
        /// gives 80 frames per second and a frame time of 1/80 s from the next pass on.
        /// </summary>
        public static double frameSizeModifier = 1f;

        /// <summary>
        /// Filled by DownloadBattles and ReadBattlesXML with parsed Battle records and cleared
        /// before each fill. GetBattlesWithMissionDesignId searches it.
        /// </summary>
        public Stack battleStack = new Stack();
        public bool isAdventureBattle;
        /// <summary>
        /// When nonzero, StopBattle enables the game-over button on the replay options panel after
        /// a battle ends.
        /// </summary>
        public static int replayId = 0;
        /// <summary>
        /// When set while a PvP battle finalizes, StopBattle marks the finished battle PVPRevenge
        /// and this battle PVPLocked. Otherwise the finished battle is only marked PVPLocked.
        /// </summary>
        public static Battle revengeBattle = null;

        /// <summary>
        /// The battle being played or replayed. ClearBattleData nulls it, and so does CreateBattle
        /// before it parses a reply. Most battle methods dereference it without a check, so they
        /// need a battle to be loaded.
        /// </summary>
        public Battle currentBattle = null;
        /// <summary>
        /// Replaced wholesale by GetPvPBattles after each download. StopBattle puts each finalized
        /// PvP battle at index 0, so the newest local result comes first.
        /// </summary>
        public List<Battle> pvpBattles = new List<Battle>();
        /// <summary>
        /// Handled like pvpBattles, but for battles whose MissionEventId is nonzero.
        /// </summary>
        public List<Battle> missionBattles = new List<Battle>();

        /// <summary>
        /// When set, WinResult grants this event's starbux and item rewards and adds no mineral or
        /// gas winnings, and ClearBattleData clears it.
        /// </summary>
        public MissionEvent missionEvent = null;

        // Current Game Status
        public Stack allBattleCommands = new Stack();
        /// <summary>
        /// Frame on which UpdateNextFrame calls Surrender. It is disabled while it is zero or
        /// negative. It is set from a recorded Escape command when a battle starts, or to the next
        /// frame by AbortMission and ConfirmSurrender. ResetBattle sets it back to -1.
        /// </summary>
        public int escapeFrame = -1;
        // == Game Variables ==
        public int currentFrame = 0;

        /// <summary>
        /// WinResult reads item stocks and capacities from attackingShip.
        /// </summary>
        public Ship attackingShip;
        /// <summary>
        /// CompareRooms and CompareLifts compare server ship ids with this ship's ShipId to decide
        /// whether a column must be mirrored, so it has to be set before any sync test runs.
        /// </summary>
        public Ship defendingShip;

        /// <summary>
        /// Holds both ship entities, the optional support station and the display layers. It must
        /// be assigned before StartBattle, because InitializeRunningObjects reads its entities
        /// right away.
        /// </summary>
        public BattleSceneController gameManager;
        /// <summary>
        /// Every HUD update, result panel and debug control this class touches goes through
        /// uiManager.
        /// </summary>
        public BattleSceneUIManager uiManager;

        // == Environment
        public Vector2 fieldSize;
        /// <summary>
        /// Awake fills all six prefab fields by resource name, so each is null until Awake has run.
        /// </summary>
        public GameObject linePrefab;
        public GameObject missilePrefab;
        public GameObject craftPrefab;
        public GameObject missileBeamPrefab;
        public GameObject textPrefab;
        public GameObject genericPrefab;

        /// <summary>
        /// Entities stepped each frame, in list order. InitializeRunningObjects builds the order
        /// ships, rooms, lifts, characters, then the support station, and UpdateNextFrame steps
        /// them in that order.
        /// </summary>
        public List<GameEntity> battleObjects = new List<GameEntity>();
        /// <summary>
        /// Missiles in flight. The spawn methods add to it, hit and miss handlers remove from it,
        /// and UpdateNextFrame steps it after crafts.
        /// </summary>
        public List<GameEntity> missileObjects = new List<GameEntity>();
        /// <summary>
        /// Launched crafts. UpdateNextFrame steps them after battleObjects and before missiles, and
        /// DoSyncTest matches them against server crafts by CraftId.
        /// </summary>
        public List<GameEntity> craftObjects = new List<GameEntity>();
        public List<ActiveObject> syncObjects = new List<ActiveObject>();
        public Stack garbageObjects = new Stack();
        /// <summary>
        /// Next id given to a spawned missile. It is incremented after each spawn and set back to 1
        /// by ResetBattle, so ids follow spawn order. DoSyncTest pairs local and server missiles by
        /// this id, so missiles must spawn in the same order as on the server for the pairing to
        /// line up.
        /// </summary>
        private int missileId = 1;
        /// <summary>
        /// Next id for a launched craft. It counts like missileId and is the CraftId that
        /// CompareCrafts and GetCandidateTargetCraftOfAntiCraftRoom depend on.
        /// </summary>
        private int recordCraftId = 1;
        /// <summary>
        /// True while frames are being stepped. Every ending path clears it, which stops
        /// FrameHandler, ServerHandler and the time count in Update.
        /// </summary>
        public bool battleRunning = false;
        /// <summary>
        /// Turns on sync testing in FrameHandler and StopBattle, and sets the frame time to zero,
        /// so frames run as fast as the checks allow.
        /// </summary>
        public static bool debugMode = false;
        /// <summary>
        /// While set, Update stops counting battle time and FrameHandler idles one Unity frame per
        /// pass.
        /// </summary>
        public static bool replayPause = false;
        /// <summary>
        /// Frame up to which debug playback fast-forwards. While currentFrame is at or below it,
        /// FrameHandler switches to its catch-up loop, then stops for a sync check right after this
        /// frame has run.
        /// </summary>
        public static int debugFrame = 0;
        /// <summary>
        /// DownloadSyncTestFrame records this value when it starts and only uses its reply if the
        /// value is unchanged, so raising it discards the results of downloads already in flight.
        /// Their files are still saved.
        /// </summary>
        public static int replayIterationId = 0;
        public bool battlesDownloaded = false;
        public bool battlesLoaded = false;
        /// <summary>
        /// Set while a sync check is pending. FrameHandler waits until UnpauseBattle clears it, and
        /// Update stops counting time meanwhile, so the pause does not build up a burst of catch-up
        /// frames.
        /// </summary>
        private bool battlePause = false;
        /// <summary>
        /// Switches FrameHandler from its time-paced loop to the catch-up loop that steps frames
        /// back to back.
        /// </summary>
        private bool updatingFrames = false;
        /// <summary>
        /// Lets StopBattle run its body only once per battle. StartBattle clears it again.
        /// </summary>
        private bool battleAlreadyEnded = false;
        /// <summary>
        /// True when frames run faster than real time. The spawn, hit, teleport and special-power
        /// code skips sounds and animations while it is set.
        /// </summary>
        public bool frameSkipping = false;
        /// <summary>
        /// Prefetch bookkeeping for DownloadAllSyncTestFrames: frames stored so far, requests in
        /// flight (capped at 5), and the count of stored frames that must be exceeded before
        /// playback starts.
        /// </summary>
        private int totalSyncFramesDownloaded = 0;
        private int concurrentSyncDownloads = 0;
        private int maxConcurrentSyncDownloads = 5;
        private int minSyncDownloadsRequired = 100;
        /// <summary>
        /// Gate that allows one new prefetch request at a time. DownloadAllSyncTestFrames closes it
        /// when it starts a request, and DownloadSyncTestFrame or SyncTestFrame reopens it.
        /// </summary>
        private bool syncTestDownloadAvailable = true;
        /// <summary>
        /// Seconds of unpaused battle time since FrameHandler last started. FrameHandler compares
        /// it with the time of its last step to decide when the next frame is due.
        /// </summary>
        private double battleTimeElapsed = 0;
        /// <summary>
        /// Retry state for a failed sync check: secondTest is set after the first failure and
        /// thirdTest after the second.
        /// </summary>
        private bool secondTest = false;
        private bool thirdTest = false;
        /// <summary>
        /// Keeps DownloadAllSyncTestFrames looping. ResetBattle clears it, which ends that loop at
        /// its next pass.
        /// </summary>
        private bool downloadingSyncFrames = false;
        /// <summary>
        /// FrameHandler sets it before its first yield, which stops DownloadAllSyncTestFrames from
        /// starting playback a second time.
        /// </summary>
        public static bool syncTestRunning = false;

        /// <summary>
        /// Protected, so code outside this class and its subclasses cannot create an instance with
        /// new.
        /// </summary>
        protected BattleManager()
        {
        }

        public int FrameSize
        {
            get
            {
                return FRAME_SIZE;
            }
        }

        /// <summary>
        /// Concatenates the Description of each manual command on the attacking ship entity, in the
        /// order ToArray returns them, and wraps the result in UserCommands and Commands elements.
        /// With no commands it still returns the two wrapper elements, never an empty string.
        /// ServerHandler and StopBattle send this text.
        /// </summary>
        public string ManualCommandsString
        {
            get
            {
                string manualCommands = string.Empty;
                foreach (Command command in gameManager.attackingShipEntity.manualCommands.ToArray())
                {
                    manualCommands += command.Description;
                }
                manualCommands = "<UserCommands>" + "<Commands>" + manualCommands + "</Commands>" + "</UserCommands>";
                return manualCommands;
            }
        }

        // Use this for initialization
        void Awake()
        {
            // Prefabs are looked up by resource name. missileBeamPrefab is loaded from the
            // GenericLeftObject resource.
            linePrefab = Resources.Load("LinePrefab") as GameObject;
            genericPrefab = Resources.Load("GenericCenterObject") as GameObject;
            missilePrefab = Resources.Load("MissilePrefab") as GameObject;
            craftPrefab = Resources.Load("CraftPrefab") as GameObject;
            missileBeamPrefab = Resources.Load("GenericLeftObject") as GameObject;
            textPrefab = Resources.Load("GenericTextPrefab") as GameObject;

            // Both battle-list requests start as soon as the component wakes. Their URL builders
            // read UserManager's userLogin access token, so userLogin must be set by then.
            GetPvPBattles();
            GetMissionBattles();
        }

        /// <summary>
        /// Starts a loaded battle. currentBattle and the ship entities in gameManager must be set
        /// first. It resets the per-battle flags and debug pacing, registers entities, loads
        /// recorded commands, then picks one of three ways to run.
        /// </summary>
        public void StartBattle()
        {
            this.StopCoroutine("DownloadAllSyncTestFrames");
            SingletonManager<BattleManager>.Instance.isAdventureBattle = false;
            battleAlreadyEnded = false;
            frameSkipping = false;
            debugFrame = 0;
            debugFrameSkips = 1;
            frameSizeModifier = 1f;
            // The first frame stepped is frame 1, and UpdateNextFrame increments this after each
            // step.
            currentFrame = 1;
            battlePause = false;
            updatingFrames = false;
            syncTestRunning = false;
            secondTest = false;
            thirdTest = false;
            // Entities are registered and commands are loaded before any coroutine starts, so
            // escapeFrame from a recorded Escape command is known when frame 1 runs.
            InitializeRunningObjects();
            ArrangeReplayCommand();
            // A live battle steps frames and posts manual commands every 10 s. A replay in debug
            // mode with the DownloadAllSyncTestFrames pref set to 1 prefetches server frames
            // first. Any other replay just steps frames.
            if (!currentBattle.isReplay)
            {
                this.StartCoroutine(FrameHandler());
                this.StartCoroutine(ServerHandler());
            }
            else if (debugMode && PlayerPrefs.GetInt("DownloadAllSyncTestFrames", 0) == 1)
            {
                this.StartCoroutine(DownloadAllSyncTestFrames());
            }
            else
            {
                this.StartCoroutine(FrameHandler());
            }
            // Writes the pref's current value back, defaulting to 0, so the key exists afterwards.
            PlayerPrefs.SetInt("DownloadAllSyncTestFrames", PlayerPrefs.GetInt("DownloadAllSyncTestFrames", 0));
        }
        /// <summary>
        /// Prefetches server frames 1 to BattleEndFrame into storage without checking them. It
        /// starts at most one request per pass, only while the gate is open and fewer than 5 are in
        /// flight. Once more than 100 frames are stored, it starts playback. ResetBattle or a
        /// cleared currentBattle ends the loop.
        /// </summary>
        public IEnumerator DownloadAllSyncTestFrames()
        {
            int currentDownloadFrame = 1;
            totalSyncFramesDownloaded = 0;
            concurrentSyncDownloads = 0;
            downloadingSyncFrames = true;
            while (!syncTestDownloadAvailable) yield return null;
            while (downloadingSyncFrames && currentBattle != null && totalSyncFramesDownloaded < currentBattle.BattleEndFrame && currentDownloadFrame <= currentBattle.BattleEndFrame)
            {
                if (concurrentSyncDownloads < maxConcurrentSyncDownloads && syncTestDownloadAvailable)
                {
                    syncTestDownloadAvailable = false;
                    // If playback has caught up with the next frame to request, it skips ahead to
                    // 5 frames past playback, capped at BattleEndFrame. For example, with
                    // currentFrame 40 it requests 45 next, so the downloads stay ahead of the
                    // player.
                    if (currentDownloadFrame > 1 && currentDownloadFrame == currentFrame)
                    {
                        currentDownloadFrame = Mathf.Min(currentBattle.BattleEndFrame, currentFrame + 5);
                    }
                    // With doSyncTest false, SyncTestFrame only stores the frame, or counts a
                    // cached file, and reopens the gate.
                    SyncTestFrame(currentBattle, currentDownloadFrame, false);
                    currentDownloadFrame++;
                }
                // Playback starts once 101 frames are stored. StartCoroutine runs FrameHandler up
                // to its first yield straight away, and it sets syncTestRunning there, so later
                // passes do not start it again.
                if (totalSyncFramesDownloaded > minSyncDownloadsRequired && !syncTestRunning)
                {
                    StartCoroutine(FrameHandler());
                }
                yield return null;
            }
            Debug.LogWarning("All Sync Test Frames downloaded.");
        }

        /// <summary>
        /// Parses each Command element of currentBattle.Commands, marks it manual and pushes it
        /// onto allBattleCommands. Skips an empty string. Because it is a Stack, ToArray later
        /// lists these commands last-parsed first.
        /// </summary>
        public void SetReplayCommands()
        {
            Debug.LogWarning(currentBattle.Commands);

            if (currentBattle.Commands != String.Empty)
            {
                var commandXmlReader = new XmlTextReader(new StringReader(currentBattle.Commands));
                // ReadOuterXml consumes a whole Command element and moves the reader past it,
                // while any other node is stepped over with Read. Each pass therefore advances,
                // and the loop ends at EOF. The other XML parse loops below work the same way.
                while (!commandXmlReader.EOF)
                {
                    if (commandXmlReader.Name == "Command")
                    {
                        var command = PSObject.Deserialize<Command>(commandXmlReader.ReadOuterXml());
                        command.manual = true;
                        allBattleCommands.Push(command);
                    }
                    else
                    {
                        commandXmlReader.Read();
                    }
                }
            }
        }
        /// <summary>
        /// Loads the recorded commands and takes escapeFrame from the Escape commands. With
        /// several, the last one in the array wins. Stack.ToArray lists the newest push first, so
        /// that is the Escape command that appeared first in the XML.
        /// </summary>
        public void ArrangeReplayCommand()
        {
            SetReplayCommands();
            var escapeCommands = GetCommandsByCommandType(BattleCommandType.Escape, null);
            foreach (Command command in escapeCommands.ToArray())
            {
                escapeFrame = command.Frame;
            }
        }

        /// <summary>
        /// Returns the stored commands of one type that apply to target, newest first. SetItem and
        /// SetRoomPower match rooms by RoomId. SetTarget matches rooms by RoomId or characters by
        /// CharacterId, depending on target's entity type. UseSpecialPower matches characters only.
        /// Escape ignores target, so null is allowed there. Any other type returns an empty list.
        /// </summary>
        public List<Command> GetCommandsByCommandType(BattleCommandType type, GameEntity target)
        {
            var result = new List<Command>();
            if (type == BattleCommandType.SetItem || type == BattleCommandType.SetRoomPower) // Target - roomEntity (attackingShipEntity)
            {
                // In this branch target must be a RoomEntity, and every stored command of this
                // type must target a room, because both casts are dereferenced without a null
                // check.
                var targetRoomEntity = target as RoomEntity;
                foreach (Command command in allBattleCommands.ToArray())
                {
                    if (command.CommandType == type)
                    {
                        var commandTargetRoom = command.target as RoomEntity;
                        if (commandTargetRoom.room.RoomId == targetRoomEntity.room.RoomId)
                        {
                            result.Add(command);
                        }
                    }
                }
            }
            else if (type == BattleCommandType.SetTarget)
            {
                // For SetTarget, the entity type of target decides which id is compared. A target
                // that is neither a room nor a character yields an empty list.
                if (target.gameEntityType == GameEntityType.Room)
                {
                    var targetRoomEntity = target as RoomEntity;
                    foreach (Command command in allBattleCommands.ToArray())
                    {
                        if (command.CommandType == type)
                        {
                            var commandTargetRoom = command.target as RoomEntity;
                            if (commandTargetRoom.room.RoomId == targetRoomEntity.room.RoomId)
                            {
                                result.Add(command);
                            }
                        }
                    }
                }
                else if (target.gameEntityType == GameEntityType.Character)
                {
                    var targetCharacterEntity = target as CharacterEntity;
                    foreach (Command command in allBattleCommands.ToArray())
                    {
                        if (command.CommandType == type)
                        {
                            var commandTargetCharacter = command.target as CharacterEntity;
                            if (commandTargetCharacter.Character.CharacterId == targetCharacterEntity.Character.CharacterId)
                            {
                                result.Add(command);
                            }
                        }
                    }
                }
            }
            else if (type == BattleCommandType.UseSpecialPower)
            {
                if (target.gameEntityType == GameEntityType.Character)
                {
                    var targetCharacterEntity = target as CharacterEntity;
                    foreach (Command command in allBattleCommands.ToArray())
                    {
                        if (command.CommandType == type)
                        {
                            var commandTargetCharacter = command.target as CharacterEntity;
                            if (commandTargetCharacter.Character.CharacterId == targetCharacterEntity.Character.CharacterId)
                            {
                                result.Add(command);
                            }
                        }
                    }
                }
            }
            else if (type == BattleCommandType.Escape)
            {
                foreach (Command command in allBattleCommands.ToArray())
                {
                    if (command.CommandType == type)
                    {
                        result.Add(command);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Registers a spawned entity among the room and character entries instead of at the end.
        /// position ends as the index of the last Room plus one for each character seen after it
        /// that passes the owner checks. Example: ships at 0–1, rooms at 2–3 and two attacker
        /// characters give position 5 and an insert at index 6. If position stays 0, the entity is
        /// appended.
        /// </summary>
        public void AddAndroidObject(GameEntity obj)
        {
            obj.manualItem = false;
            obj.manualPower = false;
            obj.manualTargeting = false;
            int position = 0;
            for (int i = 0; i < battleObjects.Count; i++)
            {
                GameEntity tobj = battleObjects[i];
                if (tobj.gameEntityType == GameEntityType.Room)
                {
                    position = i;
                }
                else if (tobj.gameEntityType == GameEntityType.Character)
                {
                    if (tobj.OwnerId == attackingShip.UserId)
                    {
                        position++;
                    }
                    else if (obj.OwnerId == defendingShip.UserId)
                    {
                        position++;
                    }
                }
            }
            if (position != 0)
            {
                battleObjects.Insert(position + 1, obj);
            }
            else
            {
                battleObjects.Add(obj);
            }
        }

        /// <summary>
        /// Each register method clears the three manual flags that AddCommand sets for
        /// player-issued commands, so a newly registered entity starts without manual overrides.
        /// </summary>
        public void AddBattleObject(GameEntity obj)
        {
            obj.manualItem = false;
            obj.manualPower = false;
            obj.manualTargeting = false;
            battleObjects.Add(obj);
        }

        public void AddMissileObject(GameEntity obj)
        {
            obj.manualItem = false;
            obj.manualPower = false;
            obj.manualTargeting = false;
            missileObjects.Add(obj);
        }

        public void AddCraftObject(GameEntity obj)
        {
            obj.manualItem = false;
            obj.manualPower = false;
            obj.manualTargeting = false;
            craftObjects.Add(obj);
        }

        /// <summary>
        /// Rebuilds battleObjects in stepping order: both ships, attacker then defender rooms
        /// except those with Inventory status, both ships' lifts, characters that are in a room,
        /// then the support station if there is one. missileObjects and craftObjects are not
        /// touched here; ResetBattle clears them.
        /// </summary>
        public void InitializeRunningObjects()
        {
            battleObjects.Clear();

            AddBattleObject(gameManager.attackingShipEntity);
            AddBattleObject(gameManager.defendingShipEntity);

            foreach (RoomEntity roomEntity in gameManager.attackingShipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomStatus != RoomStatus.Inventory)
                {
                    AddBattleObject(roomEntity);
                }
            }
            foreach (RoomEntity roomEntity in gameManager.defendingShipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomStatus != RoomStatus.Inventory)
                {
                    AddBattleObject(roomEntity);
                }
            }
            foreach (LiftEntity lift in gameManager.attackingShipEntity.lifts.ToArray())
            {
                AddBattleObject(lift);
            }
            foreach (LiftEntity lift in gameManager.defendingShipEntity.lifts.ToArray())
            {
                AddBattleObject(lift);
            }
            foreach (CharacterEntity characterEntity in gameManager.attackingShipEntity.characterEntities.ToArray())
            {
                // Characters with RoomId 0 are left out and are never stepped. The ones that are
                // added stop wandering, so only the frame loop moves them.
                if (characterEntity.Character.RoomId != 0)
                {
                    characterEntity.StopWander();
                    AddBattleObject(characterEntity);
                }
            }
            foreach (CharacterEntity characterEntity in gameManager.defendingShipEntity.characterEntities.ToArray())
            {
                if (characterEntity.Character.RoomId != 0)
                {
                    characterEntity.StopWander();
                    AddBattleObject(characterEntity);
                }
            }
            if (gameManager.supportStationShipEntity != null)
            {
                AddBattleObject(gameManager.supportStationShipEntity);
            }
        }

        /// <summary>
        /// Battle time only builds up while a battle runs and neither pause flag is set, which
        /// freezes FrameHandler's pacing during sync checks and replay pauses.
        /// </summary>
        void Update()
        {
            if (battleRunning && !battlePause && !replayPause)
            {
                battleTimeElapsed += Time.deltaTime;
            }
        }

        /// <summary>
        /// Paces UpdateNextFrame against battleTimeElapsed. When a full frame time has passed since
        /// the last step, it steps once and banks the overshoot in frameTimeRemainder. Otherwise it
        /// spends one banked frame time if enough has built up, and yields only when neither
        /// applies. Example at 40 fps: a 0.06 s hitch steps once, banks 0.035, steps again leaving
        /// 0.01, then yields.
        /// </summary>
        public IEnumerator FrameHandler()
        {
            battleTimeElapsed = 0;
            double lastTimeElapsed = 0;
            double framesPerSecond = FrameSize * frameSizeModifier;
            // In debug mode the frame time is 0, so every pass steps a frame, and the loop waits
            // only at the sync checks below.
            double frameTime = debugMode ? 0 : 1 / framesPerSecond;
            int debugSkipCount = 0;
            var sharedManager = Singleton<SharedManager>.Instance;
            double frameTimeRemainder = 0;
            bool loopRunning = false;
            battleRunning = true;
            syncTestRunning = true;
            // Yields once, so the first frame runs on a later Unity update with battleTimeElapsed
            // counted from zero.
            yield return null;
            while (battleRunning)
            {
                // While a replay is paused, it idles one Unity frame per pass and leaves the
                // pacing state as it is.
                if (replayPause)
                {
                    yield return null;
                    continue;
                }

                // The rate and frame time are recomputed on every pass, so a change to
                // frameSizeModifier or debugMode takes effect on the next pass.
                framesPerSecond = FrameSize * frameSizeModifier;
                frameTime = debugMode ? 0 : 1 / framesPerSecond;
                frameSkipping = (debugFrameSkips > 1);
                if (!updatingFrames)
                {
                    double timeBetweenFrames = battleTimeElapsed - lastTimeElapsed;
                    if (timeBetweenFrames >= frameTime)
                    {
                        // lastTimeElapsed moves to now after a step, so on the next pass
                        // timeBetweenFrames is zero and only the banked remainder can trigger more
                        // catch-up steps before a yield.
                        UpdateNextFrame();
                        lastTimeElapsed = battleTimeElapsed;
                        frameTimeRemainder += timeBetweenFrames - frameTime;
                    }
                    else if (frameTimeRemainder >= frameTime)
                    {
                        UpdateNextFrame();
                        frameTimeRemainder -= frameTime;
                    }
                    else
                    {
                        yield return null;
                    }
                    
                    // In debug mode, once playback is past debugFrame, every debugFrameSkips-th
                    // frame is checked. UpdateNextFrame has already advanced currentFrame, so the
                    // frame just run is currentFrame - 1. Example with skips 3: frames 3, 6, 9 are
                    // checked, each time waiting until UnpauseBattle runs.
                    if (battleRunning && debugMode)
                    {
                        if (debugFrame < currentFrame)
                        {
                            debugSkipCount++;
                            if (debugSkipCount == debugFrameSkips)
                            {
                                debugSkipCount = 0;
                                battlePause = true;
                                SyncTestFrame(currentBattle, currentFrame - 1);
                                yield return new WaitUntil(() => !battlePause);
                            }
                        }
                        else
                        {
                            // At or before debugFrame, control switches to the catch-up loop. The
                            // counter is preloaded to debugFrameSkips - 1, so the first frame run
                            // after debugFrame completes a count and ends that loop.
                            updatingFrames = true;
                            debugSkipCount = (currentFrame == 0) ? 0 : debugFrameSkips - 1;
                        }
                    }
                }
                else
                {
                    // Catch-up loop: steps frames back to back within one Unity frame, with
                    // effects off, until updatingFrames or battleRunning clears. Example with
                    // debugFrame 100: it runs up to and including frame 100, then stops for a
                    // check of frame 100.
                    loopRunning = true;
                    frameSkipping = true;
                    Debug.LogWarning("Running Loop");
                    bool frameUpdating = false;
                    while (updatingFrames && battleRunning)
                    {
                        if (!frameUpdating)
                        {
                            frameUpdating = true;
                            UpdateNextFrame();
                            if (debugMode)
                            {
                                if (debugFrame < currentFrame)
                                {
                                    debugSkipCount++;
                                    if (debugSkipCount == debugFrameSkips)
                                    {
                                        debugSkipCount = 0;
                                        updatingFrames = false;
                                    }
                                }
                                else
                                {
                                    // While still at or before debugFrame, the counter is kept one
                                    // short of debugFrameSkips, so only the step that moves past
                                    // debugFrame ends the loop.
                                    debugSkipCount = (currentFrame == 0) ? 0 : debugFrameSkips - 1;
                                }
                            }
                            frameUpdating = false;
                        }
                    }
                    updatingFrames = false;

                    loopRunning = false;
                    yield return new WaitUntil(() => !loopRunning);
                    Debug.LogWarning("End Loop");
                    updatingFrames = false;
                    // After catching up, it sync-tests the last frame run and waits. It then drops
                    // the banked remainder, so the paced loop does not follow the catch-up with a
                    // burst of extra frames.
                    if (battleRunning)
                    {
                        battlePause = true;
                        SyncTestFrame(currentBattle, currentFrame - 1);
                        yield return new WaitUntil(() => !battlePause);
                        frameTimeRemainder = 0;
                        frameSkipping = false;
                    }
                }
            }
        }


        /// <summary>
        /// Live battles only: after the first interval, and then every interval while running, it
        /// posts the manual command list if it is non-empty. Nothing here empties the list, so each
        /// post carries every command issued so far.
        /// </summary>
        public IEnumerator ServerHandler(float interval = 10f)
        {
            yield return new WaitForSeconds(interval);
            while(battleRunning)
            {
                if(gameManager.attackingShipEntity.manualCommands.Count > 0)
                {
                    SendCommandsToServer(currentBattle.BattleId, ManualCommandsString);
                }
                yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Puts the battle id and access token in the query and starts the post. The command XML
        /// goes in the request body.
        /// </summary>
        public void SendCommandsToServer(int battleId, string manualCommands)
        {
            Debug.LogWarning(manualCommands);
            if (manualCommands != string.Empty)
            {
                StartCoroutine(SendCommandsToServer(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/UpdateManualCommands?battleId=" + battleId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId, manualCommands));
            }
        }

        /// <summary>
        /// Posts the UTF-8 command XML as the request body. A failed request is only printed and
        /// not retried; the next ServerHandler tick sends the full list again.
        /// </summary>
        public IEnumerator SendCommandsToServer(string url, int battleId, string manualCommands)
        {
            byte[] parameter = System.Text.Encoding.UTF8.GetBytes(manualCommands);
            WWW w = new WWW(url, parameter);
            yield return w;
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
            }
        }

        /// <summary>
        /// Runs one battle frame. First the time limit is checked; a battle past it ends without
        /// stepping. Then come the escape check, commands due this frame, and the stepping of
        /// battleObjects, craftObjects and missileObjects in that order. The HUD is updated, and
        /// currentFrame advances last. Example: with timeLimit 7200, frame 7200 still runs, and the
        /// call at 7201 ends the battle.
        /// </summary>
        public void UpdateNextFrame()
        {
            if (battleRunning)
            {
                int timeLimit = this.currentBattle.timeLimit;
                if (currentFrame > timeLimit)
                {
                    // Outside a challenge, running out of time counts as the attacker's ship being
                    // destroyed. A challenge ends in a draw through TimeoutEvent.
                    if (currentBattle.ChallengeDesign == null)
                    {
                        ShipDestroyed(gameManager.attackingShipEntity);
                        SingletonManager<TutorialManager>.Instance.tutorialDrop(TutorialStep.FirstBattleStart);
                    }
                    else
                    {
                        TimeoutEvent();
                    }
                    return;
                }
                // Surrender clears battleRunning, but the rest of this frame still runs and
                // currentFrame still advances. StopBattle's end-frame arithmetic takes that into
                // account.
                if (currentFrame >= escapeFrame && escapeFrame > 0)
                {
                    Surrender();
                }

                // Commands are only replayed when the battle carries recorded commands. Every pass
                // scans the whole stack and hands each command whose Frame equals this frame to
                // its actor. Commands without an actor are skipped.
                if (currentBattle.Commands != String.Empty)
                {
                    foreach (Command command in allBattleCommands.ToArray())
                    {
                        if (command.actor != null)
                        {
                            if (command.Frame == currentFrame)
                            {
                                command.actor.AddReplayBattleCommand(command);
                            }
                        }
                    }
                }

                // Each loop walks a ToArray snapshot, so RunNextFrame can spawn or unregister
                // entities (for example through RemoveFromGameObjectRegister) without breaking the
                // iteration.
                foreach (GameEntity gameEntity in battleObjects.ToArray())
                {
                    // pauseCount works as a stun counter. While it is positive, the entity loses
                    // its step for the frame, the counter drops by one and the stun animation
                    // shows, but PassiveStatusCheck still runs. A count of 20 skips the next 20
                    // steps, half a second at 40 frames per second.
                    gameEntity.PassiveStatusCheck();
                    if (gameEntity.pauseCount > 0)
                    {
                        gameEntity.pauseCount--;
                        gameEntity.SetStunAnimation(true);
                    }
                    else
                    {
                        gameEntity.SetStunAnimation(false);
                        gameEntity.RunNextFrame();
                    }
                }

                foreach (GameEntity gameEntity in craftObjects.ToArray())
                {
                    gameEntity.PassiveStatusCheck();
                    if (gameEntity.pauseCount > 0)
                    {
                        gameEntity.pauseCount--;
                        gameEntity.SetStunAnimation(true);
                    }
                    else
                    {
                        gameEntity.SetStunAnimation(false);
                        gameEntity.RunNextFrame();
                    }
                }

                foreach (GameEntity gameEntity in missileObjects.ToArray())
                {
                    gameEntity.PassiveStatusCheck();
                    if (gameEntity.pauseCount > 0)
                    {
                        gameEntity.pauseCount--;
                        gameEntity.SetStunAnimation(true);
                    }
                    else
                    {
                        gameEntity.SetStunAnimation(false);
                        gameEntity.RunNextFrame();
                    }
                }
                // The remaining time is shown in whole seconds using integer division, so 7199
                // frames left shows 179.
                uiManager.UpdateBattleTime((timeLimit - currentFrame) / FRAME_SIZE);
                uiManager.UpdateEscapeProbability();
                uiManager.UpdateShipPowerUI();
                uiManager.UpdateWeaponsUI();
                uiManager.frameText.text = "Frame: " + currentFrame;
                // Incremented last, so during stepping currentFrame is the frame being run, and
                // afterwards it names the next frame. That is why the callers sync-test
                // currentFrame - 1.
                currentFrame++;
            }
        }

        /// <summary>
        /// Ends a battle that ran out of time. A live battle stamps both ships' update time,
        /// records a draw, settles item use, shows challenge results where relevant and finalizes
        /// with the server. A replay only stops.
        /// </summary>
        public void TimeoutEvent()
        {
            battleRunning = false;
            this.StopCoroutine("FrameHander");
            this.StopCoroutine("ServerHandler");
            uiManager.SetBattleButtonsState(false);
            uiManager.ShowTimeout();
            if (!currentBattle.isReplay)
            {
                gameManager.attackingShipEntity.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
                gameManager.defendingShipEntity.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
                currentBattle.OutcomeType = OutcomeType.Draw;
                CalculateItemUsedResult();
                if (currentBattle.ChallengeDesign != null)
                {
                    uiManager.SetChatUIState(false);
                    uiManager.ShowChallengeResults();
                }
                StopBattle(true);
            }
            else
            {
                StopBattle(false);
            }
        }

        /// <summary>
        /// Handles the player's escape request once frames have started. In a live battle, reactors
        /// below one third of their combined max HP block the escape and offer a surrender dialog
        /// instead. Example: two reactors of 1000 max at 300 each give 600 × 3 = 1800 &lt; 2000,
        /// which is critical. A ship with no reactors sums to 0 and can always try. A replay stops
        /// and returns to the main scene.
        /// </summary>
        public void AbortMission()
        {
            if (currentFrame > 0)
            {
                if (!currentBattle.isReplay)
                {
                    var reactorEntities = GetRoomEntitiesWithRoomTypeFromShip(RoomType.Reactor, gameManager.attackingShipEntity, true);
                    int totalMaxHp = 0;
                    int totalHp = 0;
                    foreach (RoomEntity reactorEntity in reactorEntities.ToArray())
                    {
                        totalMaxHp += (int)reactorEntity.MaxHp;
                        totalHp += (int)reactorEntity.Hp;
                    }

                    if (totalHp * 3 < totalMaxHp)
                    {
                        Action action = delegate ()
                        {
                            ConfirmSurrender();
                        };
                        TempSingleton<BattleSceneUIManager>.Instance.ShowOptionsPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Reactor Critical"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Your reactors are critically damaged! You are unable to escape!") + "\n\n" + SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Do you wish to surrender?"), action);
                    }
                    else
                    {
                        // The escape is scheduled for the next frame rather than run now, so it
                        // goes through UpdateNextFrame's escape check and the escape frame is
                        // recorded for StopBattle.
                        escapeFrame = currentFrame + 1;
                    }
                }
                else
                {
                    StopBattle(false);
                    gameManager.GoToScene("MainScene");
                }
            }
        }

        /// <summary>
        /// Schedules the surrender for the next frame and moves every stored Escape command to that
        /// frame, so the recorded commands agree with escapeFrame.
        /// </summary>
        public void ConfirmSurrender()
        {
            escapeFrame = currentFrame + 1;
            foreach (Command command in allBattleCommands.ToArray())
            {
                if (command.CommandType == BattleCommandType.Escape)
                {
                    command.Frame = escapeFrame;
                }
            }
        }

        /// <summary>
        /// Returns targetShip's rooms of the given type, or every room for RoomType.All, leaving
        /// out rooms with Hp of 0 or less unless includeDestroyedRoom is set. A null ship gives an
        /// empty list. The result is always a new list, never the ship's own roomEntities list, so
        /// callers may change it freely.
        /// </summary>
        public List<RoomEntity> GetRoomEntitiesWithRoomTypeFromShip(RoomType roomType, ShipEntity targetShip, bool includeDestroyedRoom)
        {
            List<RoomEntity> tempRoomEntities = new List<RoomEntity>();
            List<RoomEntity> finalRoomEntities = new List<RoomEntity>();
            if (targetShip != null)
            {
                foreach (RoomEntity roomEntity in targetShip.roomEntities.ToArray())
                {
                    if (roomEntity.room.RoomType == roomType)
                    {
                        tempRoomEntities.Add(roomEntity);
                    }
                }

                if (roomType == RoomType.All)
                {
                    tempRoomEntities = targetShip.roomEntities;
                }

                foreach (RoomEntity roomEntity in tempRoomEntities.ToArray())
                {
                    if (roomEntity.Hp > 0 || includeDestroyedRoom)
                    {
                        finalRoomEntities.Add(roomEntity);
                    }
                }

                if (finalRoomEntities.Count == 0)
                {
                    return new List<RoomEntity>();
                }
            }

            return finalRoomEntities;
        }

        /// <summary>
        /// Deterministic: the value depends only on the frame and the battle's RandomSeed, so every
        /// run of the same battle draws the same numbers. Example: frame 10, seed 7, mod 100 gives
        /// (1230 + 7) % 100 = 37.
        /// </summary>
        public int GetRandomNumber(int frame, int mod = 100)
        {
            return ((frame * 123) + currentBattle.RandomSeed) % mod;
        }

        /// <summary>
        /// Resolves an escape attempt. The battle stops and the camera moves to the player's ship.
        /// The attempt fails if the reactors are below one third of their max HP or if the roll for
        /// escapeFrame reaches the escape probability. Example: probability 60 and roll 37 escapes,
        /// while a roll of 60 fails. Failing zeroes the ship's HP and calls GameOver after 3.5 s.
        /// Succeeding calls EscapeEvent after the same delay.
        /// </summary>
        public void Surrender()
        {
            battleRunning = false;
            this.StopCoroutine("FrameHander");
            this.StopCoroutine("ServerHandler");
            uiManager.SetBattleButtonsState(false);
            ShipEntity ship = gameManager.attackingShipEntity;
            int probability = ship.GetEscapeProbability(gameManager.defendingShipEntity.ship);

            uiManager.viewingPlayerShip = true;
            gameManager.SetFocusTarget(ship.gameObject, true);

            List<RoomEntity> reactorEntities = GetRoomEntitiesWithRoomTypeFromShip(RoomType.Reactor, ship, true);
            int totalMaxHp = 0;
            int totalHp = 0;
            foreach (RoomEntity reactorEntity in reactorEntities.ToArray())
            {
                totalMaxHp += (int)reactorEntity.MaxHp;
                totalHp += (int)reactorEntity.Hp;
            }

            // The roll uses escapeFrame rather than currentFrame, so the outcome is fixed as soon
            // as the escape frame is chosen, whichever frame Surrender actually runs on.
            if (totalHp * 3 < totalMaxHp || GetRandomNumber(escapeFrame) >= probability)
            {
                ship.EscapeShake(false);
                ship.Hp = 0;
                ship.ship.Hp = 0;
                uiManager.defeatPanel.defeatText.SetActive(true);
                StartCoroutine(GameOver(ship, 3.5f));
            }
            else
            {
                ship.EscapeShake(true);
                // Invoke finds the method by its name string, so renaming EscapeEvent would
                // silently stop the escape from finishing.
                Invoke("EscapeEvent", 3.5f);
            }
            ship.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
        }

        /// <summary>
        /// Marks a ship destroyed on both the entity and its data record, stamps the update time,
        /// and runs GameOver with no delay.
        /// </summary>
        public void ShipDestroyed(ShipEntity ship)
        {
            ship.Hp = 0;
            ship.ship.Hp = 0;
            ship.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
            StartCoroutine(GameOver(ship));
        }

        /// <summary>
        /// Finishes a successful escape. The retreat outcome is recorded even for replays, but only
        /// a live battle settles item use and reports to the server. StopBattle then sends 0 as the
        /// attacking ship's HP for a retreat.
        /// </summary>
        public void EscapeEvent()
        {
            battleRunning = false;
            this.StopCoroutine("FrameHander");
            this.StopCoroutine("ServerHandler");
            uiManager.ShowEscape();
            currentBattle.OutcomeType = OutcomeType.AttackerRetreated;
            if (!currentBattle.isReplay)
            {

                CalculateItemUsedResult();
                StopBattle(true);
            }
            else
            {
                StopBattle(false);
            }
        }

        /// <summary>
        /// Any ship other than the attacking entity, the support station included, updates the
        /// enemy status panel.
        /// </summary>
        public void UpdateStatusUI(ShipEntity ship)
        {
            if (ship == gameManager.attackingShipEntity)
            {
                uiManager.UpdatePlayerStatusUI();
            }
            else
            {
                uiManager.UpdateEnemyStatusUI();
            }
        }

        /// <summary>
        /// Ends the battle after an optional delay. Which panel is shown depends on which ship was
        /// defeated and on whether the player's ship is the battle's defender, as when watching an
        /// attack on the player. A live battle also records results: a defeated attacker gives
        /// DefenderWon and resource losses, and a defeated defender gives crew XP and WinResult.
        /// Item use is settled either way before StopBattle.
        /// </summary>
        public IEnumerator GameOver(ShipEntity defeatedShip, float delay = 0)
        {
            battleRunning = false;
            this.StopCoroutine("FrameHander");
            this.StopCoroutine("ServerHandler");
            yield return new WaitForSeconds(delay);
            // If the battle data was cleared during the delay, nothing else happens.
            if (currentBattle != null)
            {
                defeatedShip.Defeated();
                if (defeatedShip == gameManager.attackingShipEntity)
                {
                    uiManager.viewingPlayerShip = true;
                    gameManager.SetFocusTarget(gameManager.attackingShipEntity.gameObject, true);
                    if (SingletonManager<ShipManager>.Instance.playerShip != null && currentBattle.DefendingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                    {
                        uiManager.ShowVictory();
                        if (!currentBattle.isReplay)
                        {
                            if (currentBattle.ChallengeDesign != null)
                            {
                                SingletonManager<UserManager>.Instance.user.ChallengeWins++;
                            }
                        }
                    }
                    else
                    {
                        MainSceneController.noWarpAnimation = true;
                        uiManager.ShowDefeat();
                        if (!currentBattle.isReplay)
                        {
                            if (currentBattle.ChallengeDesign != null)
                            {
                                SingletonManager<UserManager>.Instance.user.ChallengeLosses++;
                            }
                        }
                    }
                    if (!currentBattle.isReplay)
                    {
                        currentBattle.OutcomeType = OutcomeType.DefenderWon;
                        LoseResult();
                        CalculateItemUsedResult();
                    }
                }
                else
                {
                    uiManager.viewingPlayerShip = false;
                    gameManager.SetFocusTarget(gameManager.defendingShipEntity.gameObject, true);
                    if (SingletonManager<ShipManager>.Instance.playerShip != null && currentBattle.DefendingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId)
                    {
                        uiManager.ShowDefeat();
                        if (!currentBattle.isReplay)
                        {
                            if (currentBattle.ChallengeDesign != null)
                            {
                                SingletonManager<UserManager>.Instance.user.ChallengeLosses++;
                            }
                        }
                    }
                    else
                    {
                        if (!currentBattle.isReplay)
                        {
                            if (currentBattle.ChallengeDesign != null)
                            {
                                SingletonManager<UserManager>.Instance.user.ChallengeWins++;
                            }
                            // Each living crew member gains a tenth of the player's trophies, at
                            // least 0, capped at the XP needed for the next level. Example: 1234
                            // trophies give 123, and a member at 900 needing 1000 ends at 1000.
                            int xp = Mathf.Max(0, SingletonManager<UserManager>.Instance.user.Trophy / 10);
                            foreach (CharacterEntity c in gameManager.attackingShipEntity.LivingCrew.ToArray())
                            {
                                int xpRequired = SingletonManager<CharacterManager>.Instance.GetXPRequired(c.Character.Level + 1, c.Character.CharacterDesign.Rarity);
                                c.Character.Xp = Mathf.Min(xpRequired, c.Character.Xp + xp);
                            }
                        }
                        
                        uiManager.ShowVictory();
                    }
                    if (!currentBattle.isReplay)
                    {
                        WinResult();
                        CalculateItemUsedResult();
                        // A nonzero MissionDesignId is added to the completed list on every win.
                        // WinResult also adds single-play missions of an event, with a duplicate
                        // check.
                        if (currentBattle.MissionDesignId != 0)
                        {
                            SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Add(currentBattle.MissionDesignId);
                        }
                    }
                }
                // The challenge results panel is shown for challenge battles whoever won, replays
                // included.
                if (currentBattle.ChallengeDesign != null)
                {
                    uiManager.SetChatUIState(false);
                    uiManager.ShowChallengeResults();
                }
                if (!currentBattle.isReplay)
                {
                    gameManager.attackingShipEntity.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
                    StopBattle(true);
                }
                else
                {
                    StopBattle(false);
                }
                uiManager.UpdatePlayerStatusUI();
                uiManager.UpdateEnemyStatusUI();
            }
        }

        /// <summary>
        /// Applies an attacker win. It adds trophies, then minerals and gas plus the league reward,
        /// each capped at the ship's capacity. Example: 500 + 300 won + 100 league = 900, capped at
        /// 800. With a mission event, no resources are added; they are only capped, and the event's
        /// starbux and items are granted instead. The reward animation starts from the amounts held
        /// before the win.
        /// </summary>
        public void WinResult()
        {
            SingletonManager<UserManager>.Instance.user.Trophy += currentBattle != null ? currentBattle.WinTrophyResult : 0;

            Item item = attackingShip.GetItemByKey("Mineral");
            League league = SingletonManager<UserManager>.Instance.user.League;
            int mineralReward = league == null ? 0 : league.MineralReward;
            int gasReward = league == null ? 0 : league.GasReward;
            int currentMineral = 0;
            int currentGas = 0;
            if (item != null)
            {
                currentMineral = item.Quantity;
                // With a mission event the quantity is left unchanged apart from the capacity cap.
                if (missionEvent == null)
                {
                    item.Quantity += (currentBattle != null ? currentBattle.WinMineralsResult : 0) + mineralReward;
                }
                item.Quantity = Mathf.Min(attackingShip.MineralCapacity, item.Quantity);
            }

            item = attackingShip.GetItemByKey("Gas");
            if (item != null)
            {
                currentGas = item.Quantity;
                if (missionEvent == null)
                {
                    item.Quantity += (currentBattle != null ? currentBattle.WinGasResult : 0) + gasReward;
                }
                item.Quantity = Mathf.Min(attackingShip.GasCapacity, item.Quantity);
            }

            if (missionEvent != null && missionEvent.StarbuxReward > 0)
            {
                SingletonManager<UserManager>.Instance.user.Credits += (int)missionEvent.StarbuxReward;
            }

            
            if (missionEvent != null)
            {
                var missionDesign = SingletonManager<MissionManager>.Instance.GetMissionDesignById(missionEvent.MissionDesignId);
                // A single-play mission is added to the completed list only if it is not already
                // there.
                if (missionDesign.IsSinglePlay && !SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Contains(missionDesign.MissionDesignId))
                {
                    SingletonManager<UserManager>.Instance.user.CompletedMissionDesignIds.Add(missionDesign.MissionDesignId);
                }
                EventReward(missionEvent);
                uiManager.victoryPanel.AnimateVictoryRewards(currentMineral, currentGas, 0, 0, currentBattle, missionEvent);
            }
            else if (currentBattle.ChallengeDesign == null)
            {
                uiManager.victoryPanel.AnimateVictoryRewards(currentMineral, currentGas, mineralReward, gasReward, currentBattle, null);
            }

            if (currentBattle != null && !currentBattle.isReplay)
            {
                currentBattle.OutcomeType = OutcomeType.AttackerWon;
            }
        }

        /// <summary>
        /// Handles both reward slots. A slot with a positive design id adds its quantity to the
        /// ship's item of that design, then caps it at the capacity for that item's type and rank.
        /// The ship must already hold an Item for each rewarded design, because the lookup result
        /// is dereferenced directly.
        /// </summary>
        public void EventReward(MissionEvent thisEvent)
        {
            if (thisEvent.RewardItemDesignId1 > 0)
            {
                Item item = gameManager.attackingShipEntity.ship.GetItemByItemDesignId(thisEvent.RewardItemDesignId1);
                item.Quantity += thisEvent.RewardItemQuantity1;
                int maxRewards = gameManager.attackingShipEntity.ship.GetCapacityOfItem(item.ItemDesign.ItemType, item.ItemDesign.Rank);
                item.Quantity = Mathf.Min(item.Quantity, maxRewards);
            }

            if (thisEvent.RewardItemDesignId2 > 0)
            {
                Item item = gameManager.attackingShipEntity.ship.GetItemByItemDesignId(thisEvent.RewardItemDesignId2);
                item.Quantity += thisEvent.RewardItemQuantity2;
                int maxRewards = gameManager.attackingShipEntity.ship.GetCapacityOfItem(item.ItemDesign.ItemType, item.ItemDesign.Rank);
                item.Quantity = Mathf.Min(item.Quantity, maxRewards);
            }
        }

        /// <summary>
        /// Deducts the loss, at most what the ship holds, so stocks never go negative. Example: 200
        /// minerals with a loss of 500 leaves 0. The trophy loss is subtracted without a floor.
        /// </summary>
        public void LoseResult()
        {
            Item item = gameManager.attackingShipEntity.ship.GetItemByKey("Mineral");
            item.Quantity -= Mathf.Min(item.Quantity, currentBattle.LoseMineralsResult);
            item = gameManager.attackingShipEntity.ship.GetItemByKey("Gas");
            item.Quantity -= Mathf.Min(item.Quantity, currentBattle.LoseGasResult);
            
            SingletonManager<UserManager>.Instance.user.Trophy -= (int)currentBattle.LoseTrophyResult;
        }

        /// <summary>
        /// Live battles only. Carrier rooms retrieve their crafts only when the attacker won.
        /// Reactor rooms with a nonzero refill cost reduce CapacityUsed by MaxPowerGeneratable,
        /// floored at 0; for example 30 used and 12 generatable leaves 18. Missile and other rooms
        /// are not changed here. Afterwards the ship's update time is stamped.
        /// </summary>
        public void CalculateItemUsedResult()
        {
            if (!currentBattle.isReplay)
            {
                foreach (RoomEntity roomEntity in gameManager.attackingShipEntity.roomEntities.ToArray())
                {
                    switch (roomEntity.room.RoomType)
                    {
                        case RoomType.Missile:
                            continue;
                        case RoomType.Carrier:
                            var carrierRoomEntity = roomEntity as CarrierRoomEntity;
                            if (SingletonManager<BattleManager>.Instance.currentBattle.OutcomeType == OutcomeType.AttackerWon)
                            {
                                carrierRoomEntity.RetrieveCrafts();
                            }
                            continue;
                        case RoomType.Reactor:
                            if (roomEntity.room.RoomDesign.RefillUnitCost != 0)
                            {
                                roomEntity.room.CapacityUsed = Mathf.Max(0, roomEntity.room.CapacityUsed - roomEntity.room.MaxPowerGeneratable);
                            }
                            continue;
                    }
                }
                gameManager.attackingShipEntity.ship.UpdateDate = Singleton<SharedManager>.Instance.CurrentTime();
                PostHealNotification();
            }
        }

        public void PostHealNotification()
        {
            ShipEntity ship = gameManager.attackingShipEntity;
            ShipDesign shipDesign = ship.ship.ShipDesign;
            if (ship.Hp < shipDesign.Hp)
            {
                int secsToFull = (int)(shipDesign.Hp - Math.Floor(ship.Hp)) * shipDesign.RepairTime;
                int remainingRepairSecs = secsToFull - (int)Singleton<SharedManager>.Instance.CurrentTime().Subtract(ship.ship.UpdateDate).TotalSeconds;
                if (remainingRepairSecs > 30)
                {
                }
            }
        }

        /// <summary>
        /// Returns the frame, escape and id counters to their starting values, stops the loops and
        /// clears the three entity lists. It leaves allBattleCommands and currentBattle alone;
        /// ClearBattleData handles those. StopBattle calls it last.
        /// </summary>
        public void ResetBattle()
        {
            currentFrame = 1;
            escapeFrame = -1;

            battleRunning = false;
            this.StopCoroutine("FrameHander");
            this.StopCoroutine("ServerHandler");
            this.StopCoroutine("DownloadAllSyncTestFrames");
            battlePause = false;
            downloadingSyncFrames = false;
            syncTestRunning = false;

            uiManager.SetBattleButtonsState(false);

            battleObjects.Clear();
            missileObjects.Clear();
            craftObjects.Clear();

            missileId = 1;
            recordCraftId = 1;
        }

        /// <summary>
        /// Ends the battle once; repeat calls do nothing until StartBattle runs again. In debug
        /// mode it sync-tests the last frame run. When finalizing, it reports the outcome, the
        /// attacking ship's HP and the manual commands, then files the battle in the PvP or mission
        /// list. Otherwise it clears the battle data.
        /// </summary>
        public void StopBattle(bool finalize)
        {
            if (!battleAlreadyEnded)
            {
                battleAlreadyEnded = true;
                if (debugMode)
                {
                    battlePause = true;
                    int lastFrame = currentFrame - 1;
                    Debug.LogWarning("LastSyncTest: " + lastFrame);
                    SyncTestFrame(currentBattle, lastFrame);
                }
                if (currentBattle != null && finalize)
                {
                    // currentFrame is one past the last frame run, and an escape frame also runs
                    // in full, hence the - 1. Examples: a timeout at currentFrame 7201 gives 7200,
                    // and escapeFrame 500 with currentFrame 503 gives 499.
                    currentBattle.BattleEndFrame = ((escapeFrame <= 0) ? currentFrame : Mathf.Min(escapeFrame, currentFrame)) - 1;
                    Debug.LogWarning("EndFrame: " + currentBattle.BattleEndFrame);
                    Debug.LogWarning("FinalManualCommands: " + ManualCommandsString);
                    uiManager.syncText.SetActive(true);
                    if (currentBattle.OutcomeType == OutcomeType.AttackerRetreated)
                    {
                        // Always consider escape a defeat
                        FinaliseBattle(currentBattle, 0, ManualCommandsString);
                    }
                    else
                    {
                        FinaliseBattle(currentBattle, (int)gameManager.attackingShipEntity.Hp, ManualCommandsString);
                    }
                    // A zero MissionEventId files the battle as PvP, marked as a revenge when
                    // revengeBattle is set.
                    if (currentBattle.MissionEventId == 0)
                    {
                        if (BattleManager.revengeBattle != null)
                        {
                            currentBattle.BattleType = BattleType.PVPRevenge;
                            BattleManager.revengeBattle.BattleType = BattleType.PVPLocked;
                        }
                        else
                        {
                            currentBattle.BattleType = BattleType.PVPLocked;
                        }
                        pvpBattles.Insert(0, currentBattle);
                    }
                    else
                    {
                        missionBattles.Insert(0, currentBattle);
                    }
                }
                else
                {
                    ClearBattleData();
                }
                if (replayId != 0)
                {
                    uiManager.replayOptionsPanel.GetComponent<CanvasGroup>().ignoreParentGroups = true;
                    uiManager.EnableGameOverButton();
                }
                ResetBattle();
            }
        }

        /// <summary>
        /// Also clears MissionManager's mission event list, so no event from this battle carries
        /// over.
        /// </summary>
        public void ClearBattleData()
        {
            allBattleCommands.Clear();
            SingletonManager<MissionManager>.Instance.missionEventsList.Clear();

            currentBattle = null;
            missionEvent = null;
        }

        /// <summary>
        /// Creates the missile's image under the station layer at the station's position, starting
        /// at zero scale.
        /// </summary>
        public GameObject CreateMissileObjectFromStation(StationEntity firingStation, MissileDesign missileDesign, int missileId)
        {
            GameObject newMissile = Instantiate(missilePrefab, gameManager.stationLayer.transform);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newMissile.GetComponent<Image>(), missileDesign.Sprite);
            newMissile.name = firingStation.name + "-" + missileDesign.MissileDesignName + "-" + missileId;
            newMissile.transform.position = firingStation.transform.position;
            newMissile.transform.localScale = new Vector3(0f, 0f, 1f);

            return newMissile;
        }

        /// <summary>
        /// Launches a station missile at a ship. The arrival frame is the current frame plus the
        /// design's Speed, so frame 100 and speed 40 arrive at 140. It takes the next missileId and
        /// registers the missile in missileObjects so the frame loop steps it. The launch sound is
        /// the design's own, else a rocket or laser default, and none while frames are skipped.
        /// </summary>
        public StationMissileEntity AttackFromStationWithMissile(StationEntity firingStation, ShipEntity targetEntity, MissileDesign missileDesign)
        {
            GameObject newMissile = CreateMissileObjectFromStation(firingStation, missileDesign, missileId);

            StationMissileEntity missileEntity = newMissile.AddComponent<StationMissileEntity>();
            missileEntity.name = newMissile.name;
            missileEntity.MissileId = missileId;
            missileEntity.stationEntity = firingStation;
            missileEntity.missileDesign = missileDesign;
            missileEntity.targetEntity = targetEntity;
            missileEntity.startFrame = currentFrame;
            missileEntity.arrivalFrame = currentFrame + missileDesign.Speed;

            missileId++;
            missileObjects.Add(missileEntity);
            if (!frameSkipping)
            {
                if (missileDesign.LaunchSoundFileId > 0)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound(missileDesign.LaunchSoundFileId, missileEntity.transform.position);
                }
                else if (missileDesign.MissileType == MissileType.Rocket)
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("missileLaunch.wav", missileEntity.transform.position);
                }
                else
                {
                    SingletonManager<SoundManager>.Instance.PlaySound("laser.wav", missileEntity.transform.position);
                }
            }
            return missileEntity;
        }

        /// <summary>
        /// Resolves a station missile on arrival. It is unregistered first, so it is not stepped
        /// again, then either shows a miss or deals hull damage with effects. Its GameObject is
        /// destroyed in both cases.
        /// </summary>
        public void StationMissileExplode(StationMissileEntity missileEntity)
        {
            RemoveFromGameObjectRegister(missileEntity);
            // The dodge roll uses the current frame's deterministic number, so a replay reaches
            // the same result.
            if (MissileDodge(missileEntity))
            {
                GameObject missTextObject = Instantiate(SingletonManager<BattleManager>.Instance.textPrefab, missileEntity.transform.parent);
                missTextObject.name = missileEntity.name + "MissText";
                missTextObject.transform.localScale = Vector3.one;
                missTextObject.transform.localPosition = missileEntity.transform.localPosition;
                missTextObject.GetComponent<Text>().text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("MISS");
                missTextObject.GetComponent<Text>().fontSize = 12;
                missTextObject.GetComponent<Text>().color = Color.red;
                iTween.MoveBy(missTextObject,
                        iTween.Hash("y", missTextObject.GetComponent<RectTransform>().rect.height * 5,
                            "time", 1f));
                Singleton<SharedManager>.Instance.FadeText(missTextObject, 0f, 1f, false);
            }
            else
            {
                // Hull damage goes through ConvertDoubleTo3DigitInt before TakeDamage.
                missileEntity.targetEntity.TakeDamage(Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(missileEntity.missileDesign.HullDamage));

                if (!SingletonManager<BattleManager>.Instance.frameSkipping)
                {
                    if (missileEntity.missileDesign.HitAnimationId != 0)
                    {
                        Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(missileEntity.missileDesign.HitAnimationId);
                        GameObject effect = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", missileEntity.transform.position, gameManager.frontLayer.transform);
                        effect.name = this.name + "ExplosionEffect";
                    }
                    if (missileEntity.missileDesign.HitSoundFileId != 0)
                    {
                        SingletonManager<SoundManager>.Instance.PlaySound(missileEntity.missileDesign.HitSoundFileId, missileEntity.transform.position);
                    }
                    missileEntity.targetEntity.ShipShake();
                }
            }
            Destroy(missileEntity.gameObject);
        }

        /// <summary>
        /// Missiles leave from the room's exterior object when it has one, otherwise from the room
        /// itself.
        /// </summary>
        public GameObject CreateMissileObjectFromRoom(RoomEntity firingRoom, MissileDesign missileDesign, int missileId)
        {
            GameObject newMissile = Instantiate(missilePrefab, gameManager.frontLayer.transform);
            
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newMissile.GetComponent<Image>(), missileDesign.Sprite);
            newMissile.name = firingRoom.name + "-" + missileDesign.MissileDesignName + missileId;
            newMissile.transform.localScale = Vector3.one;
            if (firingRoom.exterior != null)
            {
                newMissile.transform.position = firingRoom.exterior.transform.position;
            }
            else
            {
                newMissile.transform.position = firingRoom.transform.position;
            }
            

            return newMissile;
        }

        public GameObject CreateMissileObjectFromCraft(CraftEntity firingCraft, MissileDesign missileDesign, int missileId)
        {
            GameObject newMissile = Instantiate(missilePrefab, gameManager.frontLayer.transform);

            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newMissile.GetComponent<Image>(), missileDesign.Sprite);
            newMissile.name = firingCraft.name + "-" + missileDesign.MissileDesignName + missileId;
            newMissile.transform.localScale = Vector3.one;
            newMissile.transform.position = firingCraft.transform.position;


            return newMissile;
        }

        /// <summary>
        /// Launches a room weapon. Straight-flight designs become LaserMissile and all others
        /// RocketMissile. Only room and craft targets are stored, so for any other target type both
        /// target fields stay unset. The missile takes the next missileId, is registered before
        /// ShootFrom, and flies between world positions.
        /// </summary>
        public MissileEntity AttackFromRoomWithMissile(RoomEntity firingRoom, GameEntity target, MissileDesign missileDesign)
        {
            GameObject newMissile = CreateMissileObjectFromRoom(firingRoom, missileDesign, missileId);

            MissileEntity missileEntity;
            if (missileDesign.FlightType == FlightType.Straight)
            {
                missileEntity = newMissile.AddComponent<LaserMissile>();
            }
            else
            {
                missileEntity = newMissile.AddComponent<RocketMissile>();
            }

            missileEntity.name = newMissile.name;
            missileEntity.MissileId = missileId;
            missileEntity.shipEntity = firingRoom.shipEntity;
            missileEntity.missileDesign = missileDesign;
            missileEntity.firingRoom = firingRoom;
            missileEntity.Scale = newMissile.transform.localScale;
            missileEntity.Position = new Vector2Double(firingRoom.Position);
            switch (target.gameEntityType)
            {
                case GameEntityType.Room:
                    missileEntity.targetRoom = target as RoomEntity;
                    break;
                case GameEntityType.Craft:
                    missileEntity.targetCraft = target as CraftEntity;
                    break;
            }
            missileId++;
            missileObjects.Add(missileEntity);

            missileEntity.ShootFrom(firingRoom.PositionInWorld, target.PositionInWorld);

            return missileEntity;
        }

        /// <summary>
        /// The firing room must have an exterior object, because the craft spawns at its position.
        /// </summary>
        public GameObject CreateCraftObject(RoomEntity firingRoom, CraftDesign craftDesign, int craftId)
        {
            GameObject newCraft = Instantiate(craftPrefab, gameManager.frontLayer.transform);
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(newCraft.GetComponent<Image>(), craftDesign.Sprite);
            newCraft.name = firingRoom.name + "-" + craftDesign.CraftName + craftId;
            newCraft.transform.localScale = Vector3.one;
            newCraft.transform.position = firingRoom.exterior.transform.position;
            return newCraft;
        }

        /// <summary>
        /// Launches a craft. It creates a Craft record with the next recordCraftId, wires it into
        /// the CraftEntity component that the prefab must already carry, and registers it in
        /// craftObjects before calling Initialize. The launch sound is skipped while frames are
        /// skipped.
        /// </summary>
        public CraftEntity AttackFromRoomWithCraft(RoomEntity firingRoom, RoomEntity targetRoom, CraftDesign craftDesign)
        {
            GameObject newCraft = CreateCraftObject(firingRoom, craftDesign, recordCraftId);
            Craft craft = new Craft();
            craft.CraftId = recordCraftId;
            craft.CraftDesign = craftDesign;

            CraftEntity craftEntity = newCraft.GetComponent<CraftEntity>();
            craftEntity.craft = craft;
            craftEntity.name = newCraft.name;
            craftEntity.shipEntity = firingRoom.shipEntity;
            craftEntity.firingRoom = firingRoom;
            craftEntity.targetRoom = targetRoom;
            craftEntity.Scale = newCraft.transform.localScale;
            craftEntity.Position = new Vector2Double(firingRoom.Position);

            recordCraftId++;
            craftObjects.Add(craftEntity);
            if (!frameSkipping)
            {
                SingletonManager<SoundManager>.Instance.PlaySound("craftLaunch.wav", newCraft.transform.position);
            }
            craftEntity.Initialize();
            return craftEntity;
        }

        /// <summary>
        /// Fires a missile from a craft. The missile has no firing room, starts at the craft's
        /// position and targets a room. Unlike room launches, no ShootFrom call and no sound happen
        /// here.
        /// </summary>
        public MissileEntity AttackFromCraft(CraftEntity craftEntity, RoomEntity targetRoomEntity, MissileDesign missileDesign)
        {
            GameObject newMissile = CreateMissileObjectFromCraft(craftEntity, missileDesign, missileId);

            MissileEntity missileEntity;
            if (missileDesign.FlightType == FlightType.Straight)
            {
                missileEntity = newMissile.AddComponent<LaserMissile>();
            }
            else
            {
                missileEntity = newMissile.AddComponent<RocketMissile>();
            }

            missileEntity.name = newMissile.name;
            missileEntity.MissileId = missileId;
            missileEntity.shipEntity = craftEntity.shipEntity;
            missileEntity.missileDesign = missileDesign;
            missileEntity.firingRoom = null;
            missileEntity.Scale = newMissile.transform.localScale;
            missileEntity.Position = new Vector2Double(craftEntity.Position);
            missileEntity.SetStartLocation(new Vector2Double(craftEntity.Position));
            missileEntity.targetRoom = targetRoomEntity;
            missileId++;
            missileObjects.Add(missileEntity);
            return missileEntity;
        }

        /// <summary>
        /// Schedules a command for currentFrame + 1, one past the frame UpdateNextFrame will run
        /// next. parameter is used as the power level for SetRoomPower and as the item for SetItem,
        /// and as 0 otherwise. Manual commands also set the matching override flag; for power this
        /// is set on the ship as well.
        /// </summary>
        public void AddCommand(GameEntity actor, GameEntity target, BattleCommandType commandType, int parameter = 0, bool manual = true)
        {
            actor.AddBattleCommand(
                commandType,
                currentFrame + 1,
                actor,
                target,
                commandType == BattleCommandType.SetRoomPower ? parameter : 0,
                commandType == BattleCommandType.SetItem ? parameter : 0,
                manual);
            if (manual)
            {
                switch (commandType)
                {
                    case BattleCommandType.SetItem:
                        actor.manualItem = true;
                        break;
                    case BattleCommandType.SetRoomPower:
                        actor.manualPower = true;
                        actor.shipEntity.manualPower = true;
                        break;
                    case BattleCommandType.SetTarget:
                        actor.manualTargeting = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Finds where a shot meets the target's shield. With no shield it returns the target
        /// point. Otherwise it walks from the start point toward the target in whole x steps,
        /// following the line's slope, for up to the field width, and returns the first point
        /// inside the shield ellipse. If none is found it returns (0, 0).
        /// </summary>
        public Vector2Double GetShieldHitPosition(ShipEntity targetShip, Vector2Double originalPosition, Vector2Double startedPosition)
        {
            if (targetShip.shield <= 0)
            {
                return new Vector2Double(originalPosition);
            }

            double slope = (startedPosition.y - originalPosition.y) / (startedPosition.x - originalPosition.x);
            for (int i = 0; i < (int)fieldSize.x; i++)
            {
                int c = -1;
                if (originalPosition.x > startedPosition.x)
                {
                    c = 1;
                }
                if (PointInShield(targetShip, startedPosition.x + (c * i), startedPosition.y + (c * slope * i)))
                {
                    return new Vector2Double(startedPosition.x + (c * i), startedPosition.y + (c * slope * i));
                }
            }
            return new Vector2Double(0, 0);
        }

        /// <summary>
        /// Tests whether a point lies inside an ellipse centred on the ship, with half-axes 1.2
        /// times half the ship's width and height. Example: a 200 × 100 ship gives 120 and 60, and
        /// a point 60 right and 30 up scores 0.25 + 0.25 = 0.5, which is inside.
        /// </summary>
        public bool PointInShield(ShipEntity shipEntity, double pointX, double pointY)
        {
            double w = shipEntity.Width / 2 * 1.2;
            double h = shipEntity.Height / 2 * 1.2;
            var calculation = (pointX - shipEntity.Position.x) * (pointX - shipEntity.Position.x) / (w * w) + (pointY - shipEntity.Position.y) * (pointY - shipEntity.Position.y) / (h * h);
            if (calculation < 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lets the target craft take the hit, then unregisters and cleans up the missile.
        /// </summary>
        public void MissileHitCraftAtLocation(MissileEntity missile, bool destroy)
        {
            CraftEntity targetCraft = missile.targetCraft;
            targetCraft.HitByMissile(missile);
            RemoveFromGameObjectRegister(missile);
            missile.RemoveAndCleanup(destroy);
        }

        /// <summary>
        /// Removes the craft from every carrier room on its owner's ship, then from all entity
        /// lists. Its GameObject is not destroyed here.
        /// </summary>
        public void CraftDie(CraftEntity craftEntity)
        {
            foreach (RoomEntity roomEntity in craftEntity.shipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomDesign.RoomType == RoomType.Carrier)
                {
                    var carrierRoomEntity = roomEntity as CarrierRoomEntity;
                    carrierRoomEntity.crafts.Remove(craftEntity);
                }
            }
            RemoveFromGameObjectRegister(craftEntity);
        }

        /// <summary>
        /// Removes the entity from all three lists. An entity missing from a list is simply
        /// skipped, so any of them can be passed.
        /// </summary>
        public void RemoveFromGameObjectRegister(GameEntity obj)
        {
            battleObjects.Remove(obj);
            missileObjects.Remove(obj);
            craftObjects.Remove(obj);
            obj = null;
        }

        public void ClearGarbageObjects()
        {
            while (garbageObjects.Count > 0)
            {
                garbageObjects.Pop();
            }
        }

        /// <summary>
        /// Resolves a missile hit. A craft target is handed to MissileHitCraftAtLocation. Otherwise
        /// the ship shakes. A laser against a raised shield only drains the shield. Anything else
        /// damages the room's characters and the room itself, adds effects, and deals hull damage
        /// equal to the room damage plus HullDamage × 100 / (100 + defence bonus). Example:
        /// HullDamage 300 with a bonus of 50 adds 200.
        /// </summary>
        public void MissileHit(MissileEntity missile, bool destroy)
        {
            if (missile.targetCraft != null)
            {
                MissileHitCraftAtLocation(missile, destroy);
                return;
            }
            MissileDesign missileDesign = missile.missileDesign;
            ShipEntity shipEntity = missile.targetRoom.shipEntity;
            shipEntity.ShipShake();

            if (shipEntity.shield > 0 && missileDesign.MissileType == MissileType.Laser)
            {
                shipEntity.ShieldDamage(missile.SystemDamage);
            }
            else
            {
                missile.targetRoom.CharactersTakeDamage(missile.CharacterDamage);
                int systemDamage = missile.targetRoom.TakeDamage(missile.SystemDamage);

                missile.targetRoom.AffectedByMissile(missile);
                missile.targetRoom.UpdateRoomStatusOverlay();
                if (!frameSkipping)
                {
                    RoomBlast(missile);
                }
                // Integer division, so a reduced hull damage is rounded down.
                int hullDamage = systemDamage + missile.HullDamage * 100 / (100 + missile.targetRoom.room.TotalDefenceBonus);
                if (hullDamage > 0)
                {
                    shipEntity.TakeDamage(hullDamage);
                }
            }
            RemoveFromGameObjectRegister(missile);
            missile.RemoveAndCleanup(destroy);

            UpdateStatusUI(shipEntity);
        }

        /// <summary>
        /// Visual only. It creates 10 particle effects picked from ShipParticle1 to ShipParticle4
        /// at the missile's target location, each drifting by an offset of -49 to 50 on each axis
        /// over one second. It uses UnityEngine.Random, while battle rolls go through
        /// GetRandomNumber.
        /// </summary>
        public void RoomBlast(MissileEntity missile)
        {
            List<Animation> animationList = new List<Animation>();
            for (int i = 1; i <= 4; i++)
            {
                var shipParticleAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipParticle" + i);
                animationList.Add(shipParticleAnimation);
            }
            GameObject roomObject = missile.gameObject;
            for (int i = 0; i < 10; i++)
            {
                Animation randomAnimation = animationList[UnityEngine.Random.Range(0, animationList.Count)];
                GameObject effect = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(randomAnimation, "AnimationObject", roomObject.transform.position, roomObject.transform.parent);
                effect.transform.localScale = Vector3.one;
                effect.transform.localPosition = missile.TargetLocation;
                int offsetY = 50 - UnityEngine.Random.Range(0, 100);
                int offsetX = 50 - UnityEngine.Random.Range(0, 100);
                Singleton<SharedManager>.Instance.MoveByAction(null, effect, new Vector3(offsetX, offsetY, 0), 1f, "linear");
            }
        }

        /// <summary>
        /// Rockets never hit the shield. Other missiles do when their position is inside the target
        /// ship's shield ellipse and the shield is not zero.
        /// </summary>
        public bool MissileHitShield(MissileEntity missile)
        {
            if (missile.missileDesign.MissileType == MissileType.Rocket)
            {
                return false;
            }
            return PointInShield(missile.targetRoom.shipEntity, missile.Position.x, missile.Position.y) && missile.targetRoom.shipEntity.shield != 0;
        }

        /// <summary>
        /// Lasers never miss. For other missiles, the frame's roll from 0 to 99 is compared with
        /// the target's dodge truncated to an int. Example: dodge 25.9 becomes 25, and a roll of 37
        /// hits.
        /// </summary>
        public bool MissileDodge(StationMissileEntity missile)
        {
            if (missile.missileDesign.MissileType == MissileType.Laser)
            {
                return false;
            }
            float dodge = missile.targetEntity.TotalDodge;
            int dodgePercentage = (int)dodge;
            int random = (GetRandomNumber(currentFrame) % 100);
            if (random < dodgePercentage)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule against the target room's ship. The roll depends only on the frame, so all
        /// missiles resolving in the same frame get the same roll.
        /// </summary>
        public bool MissileDodge(MissileEntity missile)
        {
            if (missile.missileDesign.MissileType == MissileType.Laser)
            {
                return false;
            }
            float dodge = missile.targetRoom.shipEntity.TotalDodge;
            int dodgePercentage = (int)dodge;
            int random = (GetRandomNumber(currentFrame) % 100);
            if (random < dodgePercentage)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the miss text, then unregisters the missile and removes it with destroy set.
        /// </summary>
        public void MissileMissed(MissileEntity missile)
        {
            MissEffect(missile);
            RemoveFromGameObjectRegister(missile);
            missile.RemoveAndCleanup(true);
        }

        /// <summary>
        /// Shows a red localized MISS text at the missile's spot that rises five times its own
        /// height over one second and fades.
        /// </summary>
        public void MissEffect(MissileEntity missile)
        {
            GameObject missTextObject = Instantiate(SingletonManager<BattleManager>.Instance.textPrefab, gameManager.frontLayer.transform);
            missTextObject.name = missile.name + "MissText";
            missTextObject.transform.localScale = Vector3.one;
            missTextObject.transform.localPosition = missile.transform.localPosition;
            missTextObject.GetComponent<Text>().text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("MISS");
            missTextObject.GetComponent<Text>().fontSize = 12;
            missTextObject.GetComponent<Text>().color = Color.red;
            iTween.MoveBy(missTextObject,
                    iTween.Hash("y", missTextObject.GetComponent<RectTransform>().rect.height * 5,
                        "time", 1f));
            Singleton<SharedManager>.Instance.FadeText(missTextObject, 0f, 1f, false);
        }

        /// <summary>
        /// Looks through the attacker's rooms, then the defender's, and returns the first room with
        /// this RoomId, or null if there is none.
        /// </summary>
        public RoomEntity FindRoomEntityByRoomId(int roomId)
        {
            foreach(RoomEntity roomEntity in gameManager.attackingShipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomId == roomId)
                {
                    return roomEntity;
                }
            }
            foreach (RoomEntity roomEntity in gameManager.defendingShipEntity.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomId == roomId)
                {
                    return roomEntity;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves a character to the other ship at its targetGrid, which must already be set. It
        /// leaves the old room, joins the other ship, takes the grid's position and room, and
        /// updates its colour. Send and arrive effects play when frames are not skipped. The
        /// 20-frame pause holds the character in place on arrival.
        /// </summary>
        public void TeleportToNotShip(ShipEntity sentShip, CharacterEntity characterEntity)
        {
            ShipEntity targetShip = (gameManager.attackingShipEntity != sentShip) ? gameManager.attackingShipEntity : gameManager.defendingShipEntity;
            characterEntity.Status = CharacterStatus.Move;

            if (!frameSkipping)
            {
                Animation outAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationSent");
                SingletonManager<AnimationManager>.Instance.CreateAnimationObject(outAnimation, "AnimationObject", characterEntity.transform.position, sentShip.characterLayer.transform);
            }

            RoomEntity origenRoom = characterEntity.CurrentRoom;
            origenRoom.CharacterLeave(characterEntity);
            targetShip.AddCharacterToThisShip(characterEntity);
            UnityEngine.Debug.LogWarning("Teleporting to " + targetShip.name);

            characterEntity.Position = new Vector2Double(characterEntity.targetGrid.Position);
            UnityEngine.Debug.LogWarning(characterEntity.currentGrid + " -> " + characterEntity.targetGrid);
            characterEntity.currentGrid = characterEntity.targetGrid;

            characterEntity.currentShip.SetCharacterCurrentRoom(characterEntity);
            characterEntity.ApplyGroupColor();

            if (!frameSkipping)
            {
                Animation outAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationArrived");
                GameObject effectObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(outAnimation, "AnimationObject", characterEntity.transform.position, targetShip.characterLayer.transform);
                effectObject.transform.localPosition = effectObject.transform.localPosition + new Vector3(0, effectObject.GetComponent<RectTransform>().rect.width / 4, 0);
            }

            characterEntity.pauseCount = 20;
        }

        /// <summary>
        /// Pulls a character back onto the other ship's teleport room, choosing the last such room
        /// if there are several. If that ship has none, only the send effect plays and the
        /// character stays where it is. Otherwise it releases any lift, moves onto the teleport
        /// grid, clears noPathRoom and pauses for 20 frames.
        /// </summary>
        public void RetrieveToNotShip(ShipEntity sentShip, CharacterEntity characterEntity)
        {
            ShipEntity targetShip = (gameManager.attackingShipEntity != sentShip) ? gameManager.attackingShipEntity : gameManager.defendingShipEntity;

            if (!frameSkipping)
            {
                Animation outAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationSent");
                SingletonManager<AnimationManager>.Instance.CreateAnimationObject(outAnimation, "AnimationObject", characterEntity.transform.position, sentShip.characterLayer.transform);
            }

            TeleportRoomEntity teleportRoomEntity = null;
            foreach (RoomEntity roomEntity in targetShip.roomEntities.ToArray())
            {
                if (roomEntity.room.RoomType == RoomType.Teleport)
                {
                    var teleportTempRoomEntity = roomEntity as TeleportRoomEntity;
                    teleportRoomEntity = teleportTempRoomEntity as TeleportRoomEntity;
                }
            }

            if (teleportRoomEntity != null)
            {
                RoomEntity origenRoom = characterEntity.CurrentRoom;
                characterEntity.currentShip.CharacterReleaseLift(characterEntity);
                origenRoom.CharacterLeave(characterEntity);
                characterEntity.Status = CharacterStatus.Move;

                targetShip.AddCharacterToThisShip(characterEntity);
                characterEntity.currentShip = targetShip;

                characterEntity.Position = new Vector2Double(teleportRoomEntity.teleportGrid.Position);
                characterEntity.currentGrid = teleportRoomEntity.teleportGrid;
                characterEntity.currentShip.SetCharacterCurrentRoom(characterEntity);
                characterEntity.ApplyGroupColor();

                characterEntity.noPathRoom.Clear();
                characterEntity.pauseCount = 20;
                if (!frameSkipping)
                {
                    Animation outAnimation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationArrived");
                    GameObject effectObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(outAnimation, "AnimationObject", characterEntity.transform.position, targetShip.characterLayer.transform);
                    effectObject.transform.localPosition = effectObject.transform.localPosition + new Vector3(0, effectObject.GetComponent<RectTransform>().rect.width / 4, 0);
                }
            }
        }

        /// <summary>
        /// Evaluates a condition for gameEntity's side. The category picks which entities to look
        /// at; the key and comparison test them. The result holds 1 for the None category or a
        /// passing Count check, and the Id of each entity that passes a per-entity check. An empty
        /// list means the condition failed.
        /// </summary>
        public List<int> IsConditionSatisfied(ConditionType condition, GameEntity gameEntity)
        {
            List<int> results = new List<int>();
            List<GameEntity> gameEntities = new List<GameEntity>();
            ShipEntity thisShip = this.gameManager.attackingShipEntity;
            ShipEntity oppShip = this.gameManager.defendingShipEntity;
            if (gameEntity.shipEntity == gameManager.defendingShipEntity)
            {
                thisShip = gameManager.defendingShipEntity;
                oppShip = gameManager.attackingShipEntity;
            }

            if (condition.ConditionTypeCategory == ConditionTypeCategory.None)
            {
                results.Add(1);
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.EnemyShip)
            {
                gameEntities.Add(oppShip);
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.YourShip)
            {
                gameEntities.Add(thisShip);
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.YourRoom)
            {
                RoomType roomType = condition.RoomType;
                gameEntities.AddRange(thisShip.GetRoomEntitiesByType(roomType));
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.EnemyRoom)
            {
                RoomType roomType = condition.RoomType;
                gameEntities.AddRange(oppShip.GetRoomEntitiesByType(roomType));
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.Current)
            {
                gameEntities.Add(gameEntity);
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.EnemyCraft)
            {
                gameEntities.AddRange(oppShip.GetCraftsOnShip());
            }
            else if (condition.ConditionTypeCategory == ConditionTypeCategory.TargetRoom)
            {
                if (gameEntity.gameEntityType == GameEntityType.Character)
                {
                    CharacterEntity characterEntity = (CharacterEntity)gameEntity;
                    if (characterEntity.TargetRoom != null)
                    {
                        gameEntities.Add(characterEntity.TargetRoom);
                    }
                }
                else if (gameEntity.gameEntityType == GameEntityType.Room)
                {
                    RoomEntity roomEntity = (RoomEntity)gameEntity;
                    if (roomEntity.TargetRoom != null)
                    {
                        gameEntities.Add(roomEntity.TargetRoom);
                    }
                }
            }

            // The Count key compares how many entities the category gathered, for example two
            // enemy crafts against Higher 1, which passes.
            if (condition.ConditionTypeKey == ConditionTypeKey.Count)
            {
                int count = gameEntities.Count;
                if (condition.ConditionTypeComparison == ConditionTypeComparison.Equal)
                {
                    if (count == condition.ConditionTypeParameterValue)
                    {
                        results.Add(1);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.NotEqual)
                {
                    if (count != condition.ConditionTypeParameterValue)
                    {
                        results.Add(1);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.Higher)
                {
                    if (count > condition.ConditionTypeParameterValue)
                    {
                        results.Add(1);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.Lower)
                {
                    if (count < condition.ConditionTypeParameterValue)
                    {
                        results.Add(1);
                    }
                }
            }

            // Per entity, Hp and Shield also set a maximum, so the percentage comparisons can work
            // without division: count × 100 is compared with the parameter × max. Example: Hp 300
            // of 1000 against LowerPercentage 50 gives 30000 < 50000, so the Id is added. With a
            // maximum of 0, none of the percentage tests passes.
            foreach (GameEntity entity in gameEntities.ToArray())
            {
                int count = 0;
                // hp shield
                int max = 0;
                if (condition.ConditionTypeKey == ConditionTypeKey.Hp)
                {
                    count = (int)entity.Hp;
                    max = (int)entity.MaxHp;
                }
                else if (condition.ConditionTypeKey == ConditionTypeKey.Shield)
                {
                    count = (int)entity.shield;
                    max = (int)entity.MaxShield;
                }
                else if (condition.ConditionTypeKey == ConditionTypeKey.FriendlyCount)
                {
                    count = entity.FriendlyCountWithReference(gameEntity);
                }
                else if (condition.ConditionTypeKey == ConditionTypeKey.EnemyCount)
                {
                    count = entity.EnemyCountWithReference(gameEntity);
                }
                if (condition.ConditionTypeComparison == ConditionTypeComparison.HigherPercentage)
                {
                    int count2 = 0;
                    if (max != 0)
                    {
                        count2 = count * 100;
                    }
                    if (count2 > condition.ConditionTypeParameterValue * max)
                    {
                        results.Add(entity.Id);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.LowerPercentage)
                {
                    int count2 = 0;
                    if (max != 0)
                    {
                        count2 = count * 100;
                        if (count2 < condition.ConditionTypeParameterValue * max)
                        {
                            results.Add(entity.Id);
                        }
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.LowerOrEqualPercentage)
                {
                    int count2 = 0;
                    if (max != 0)
                    {
                        count2 = count * 100;
                        if (count2 <= condition.ConditionTypeParameterValue * max)
                        {
                            results.Add(entity.Id);
                        }
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.HigherOrEqualPercentage)
                {
                    int count2 = 0;
                    if (max != 0)
                    {
                        count2 = count * 100;
                        if (count2 >= condition.ConditionTypeParameterValue * max)
                        {
                            results.Add(entity.Id);
                        }
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.EqualPercentage)
                {
                    int count2 = 0;
                    if (max != 0)
                    {
                        count2 = count * 100;
                        if (count2 == condition.ConditionTypeParameterValue * max)
                        {
                            results.Add(entity.Id);
                        }
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.Equal)
                {
                    if (count == condition.ConditionTypeParameterValue)
                    {
                        results.Add(entity.Id);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.NotEqual)
                {
                    if (count != condition.ConditionTypeParameterValue)
                    {
                        results.Add(entity.Id);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.Higher)
                {
                    if (count > condition.ConditionTypeParameterValue)
                    {
                        results.Add(entity.Id);
                    }
                }
                else if (condition.ConditionTypeComparison == ConditionTypeComparison.Lower)
                {
                    if (count < condition.ConditionTypeParameterValue)
                    {
                        results.Add(entity.Id);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Gathers the crafts of every carrier room on the opposing ship and sorts them by CraftId.
        /// Ids grow with each launch, so the order is launch order, independent of room order.
        /// </summary>
        public List<CraftEntity> GetCandidateTargetCraftOfAntiCraftRoom(RoomEntity roomEntity)
        {
            ShipEntity oppositeShip = (roomEntity.shipEntity == gameManager.attackingShipEntity) ? gameManager.defendingShipEntity : gameManager.attackingShipEntity;
            List<CraftEntity> crafts = new List<CraftEntity>();
            foreach (RoomEntity r in oppositeShip.roomEntities.ToArray())
            {
                if (r.room.RoomType == RoomType.Carrier)
                {
                    var car = r as CarrierRoomEntity;
                    crafts.AddRange(car.crafts);
                }
            }
            crafts.Sort((CraftEntity x, CraftEntity y) => x.craft.CraftId.CompareTo(y.craft.CraftId));
            return crafts;
        }

        /// <summary>
        /// Checks whether the character's special ability would have an effect right now.
        /// Characters below level 10 never qualify. Each ability block tests the same condition as
        /// the matching block in CharacterCastSuperPower, so true here means a cast would act. Only
        /// the block for the character's ability type can apply.
        /// </summary>
        public bool CanCharacterCastSuperPower(CharacterEntity thisCharacterEntity)
        {
            if (thisCharacterEntity.Character.Level < 10)
            {
                return false;
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToSameRoomCharacters)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                // When the character is on the other ship, the room's friendly list is read
                // instead of the enemy list.
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                }
                if (characters.Count > 0)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToCurrentEnemy)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.AllEnemyCharacterEntitiesInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.AllFriendlyCharacterEntitiesInRoom;
                }
                if (characters.Count > 0)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToRoom)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.Hp > 0 && thisCharacterEntity.OwnerId != thisRoomEntity.OwnerId)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DeductReload)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisCharacterEntity.OwnerId != thisRoomEntity.OwnerId && thisRoomEntity.AssignedPower > 0)
                {
                    if (thisRoomEntity.pauseCount < thisCharacterEntity.Character.currentStats.ABL)
                    {
                        return true;
                    }
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealSameRoomCharacters)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                }
                bool hurtTarget = false;
                if (characters.Count > 0)
                {
                    foreach (CharacterEntity c in characters.ToArray())
                    {
                        if (c.Hp < c.MaxHp)
                        {
                            hurtTarget = true;
                        }
                    }
                }
                if (characters.Count > 0)
                {
                    if (hurtTarget)
                    {
                        return true;
                    }
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealSelfHp)
            {
                if (thisCharacterEntity.Hp < thisCharacterEntity.MaxHp)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealRoomHp)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.Hp < thisRoomEntity.MaxHp && thisCharacterEntity.OwnerId == thisRoomEntity.OwnerId)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.AddReload)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.OwnerId == thisCharacterEntity.OwnerId && thisRoomEntity.AssignedPower > 0)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.SetFire)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.OwnerId != thisCharacterEntity.OwnerId && thisRoomEntity.Hp > 0)
                {
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.Teleport)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.TargetRoom;
                if (thisRoomEntity != null)
                {
                    if (!thisCharacterEntity.IsOnAnotherShip)
                    {
                        return true;
                    }
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.Freeze)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                }
                if (characters.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the character's special ability and reports whether it acted. Damage and healing
        /// amounts are the ABL stat × 100, so an ABL of 2.5 means 250. Healing is capped at max HP,
        /// while damage to characters is not floored here.
        /// </summary>
        public bool CharacterCastSuperPower(CharacterEntity thisCharacterEntity)
        {
            if (thisCharacterEntity.Character.Level < 10)
            {
                return false;
            }
            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToSameRoomCharacters)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                }
                if (characters.Count > 0)
                {
                    foreach (CharacterEntity c in characters.ToArray())
                    {
                        c.Hp = c.Hp - (double)thisCharacterEntity.Character.currentStats.ABL * 100;
                    }
                    if (!frameSkipping)
                    {
                        thisCharacterEntity.CurrentRoom.PoisonAnimation();
                    }
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToCurrentEnemy)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.AllEnemyCharacterEntitiesInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.AllFriendlyCharacterEntitiesInRoom;
                }
                if (characters.Count > 0)
                {
                    // Only the first character in the list is hit.
                    characters[0].Hp = characters[0].Hp - (double)thisCharacterEntity.Character.currentStats.ABL * 100;

                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DamageToRoom)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.Hp > 0 && thisCharacterEntity.OwnerId != thisRoomEntity.OwnerId)
                {
                    double damage = (double)thisCharacterEntity.Character.currentStats.ABL * 100;
                    thisRoomEntity.TakeDamage(Singleton<SharedManager>.Instance.RoundDoubleToInt(damage));

                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.DeductReload)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisCharacterEntity.OwnerId != thisRoomEntity.OwnerId && thisRoomEntity.AssignedPower > 0 &&
                    thisRoomEntity.pauseCount < thisCharacterEntity.Character.currentStats.ABL)
                {
                    // The reload effect itself is carried out by the room's
                    // CharacterUsedSuperPower.
                    thisRoomEntity.CharacterUsedSuperPower(thisCharacterEntity);
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealSameRoomCharacters)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                }
                bool hurtTarget = false;
                if (characters.Count > 0)
                {
                    foreach (CharacterEntity c in characters.ToArray())
                    {
                        if (c.Hp < c.MaxHp)
                        {
                            hurtTarget = true;
                        }
                    }
                }
                if (characters.Count > 0)
                {
                    if (hurtTarget)
                    {
                        foreach (CharacterEntity c in characters.ToArray())
                        {
                            c.Hp = Math.Min(c.MaxHp, c.Hp + (double)thisCharacterEntity.Character.currentStats.ABL * 100);
                        }
                        return true;
                    }
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealSelfHp)
            {
                if (thisCharacterEntity.Hp < thisCharacterEntity.MaxHp)
                {
                    thisCharacterEntity.Hp = Math.Min(thisCharacterEntity.MaxHp, thisCharacterEntity.Hp + (double)thisCharacterEntity.Character.currentStats.ABL * 100);
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.HealRoomHp)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.Hp < thisRoomEntity.MaxHp && thisCharacterEntity.OwnerId == thisRoomEntity.OwnerId)
                {
                    double heal = (double)thisCharacterEntity.Character.currentStats.ABL * 100;
                    thisRoomEntity.RepairRoom(Singleton<SharedManager>.Instance.RoundDoubleToInt(heal));

                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.AddReload)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.OwnerId == thisCharacterEntity.OwnerId && thisRoomEntity.AssignedPower > 0)
                {
                    thisRoomEntity.CharacterUsedSuperPower(thisCharacterEntity);
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.SetFire)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.CurrentRoom;
                if (thisRoomEntity.OwnerId != thisCharacterEntity.OwnerId && thisRoomEntity.Hp > 0)
                {
                    thisRoomEntity.CharacterUsedSuperPower(thisCharacterEntity);
                    return true;
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.Teleport)
            {
                RoomEntity thisRoomEntity = thisCharacterEntity.TargetRoom;
                if (thisRoomEntity != null)
                {
                    if (!thisCharacterEntity.IsOnAnotherShip)
                    {
                        // The character lets go of any lift and teleport room before it moves to
                        // the other ship.
                        thisCharacterEntity.currentShip.CharacterReleaseLift(thisCharacterEntity);
                        thisCharacterEntity.currentShip.CharacterReleaseTeleportRoom(thisCharacterEntity);
                        SingletonManager<BattleManager>.Instance.TeleportToNotShip(thisCharacterEntity.shipEntity, thisCharacterEntity);
                        return true;
                    }
                }
            }

            if (thisCharacterEntity.Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.Freeze)
            {
                List<CharacterEntity> characters = thisCharacterEntity.CurrentRoom.enemyCharactersInRoom;
                if (thisCharacterEntity.IsOnAnotherShip)
                {
                    characters = thisCharacterEntity.CurrentRoom.friendlyCharactersInRoom;
                }
                if (characters.Count > 0)
                {
                    foreach (CharacterEntity c in characters)
                    {
                        // Freeze stuns for ABL × 40 frames, so an ABL of 3 gives 120 frames, or 3
                        // s at 40 fps. It only raises a shorter pause and never cuts a longer one.
                        int stunCount = (int)((double)thisCharacterEntity.Character.currentStats.ABL * 40);
                        if (c.pauseCount < stunCount)
                        {
                            c.pauseCount = stunCount;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works out the room's own and opposing ship by comparing ShipIds with the defender, then
        /// collects the rooms the action points at.
        /// </summary>
        public List<RoomEntity> RoomHasTargetAction(RoomEntity controlRoom, ActionType roomAction, bool targetDestruction)
        {
            ShipEntity oppositeShip = gameManager.defendingShipEntity;
            ShipEntity ownShip = gameManager.attackingShipEntity;

            if (controlRoom.shipEntity.ship.ShipId == gameManager.defendingShipEntity.ship.ShipId)
            {
                oppositeShip = gameManager.attackingShipEntity;
                ownShip = gameManager.defendingShipEntity;
            }

            List<RoomEntity> resultRoom = RoomEntitiesWithActionType(roomAction, oppositeShip, ownShip, targetDestruction);

            return resultRoom;
        }

        /// <summary>
        /// Keeps only the action's rooms that the character is in or is heading to. The character's
        /// TargetRoom must not be null.
        /// </summary>
        public List<RoomEntity> CharacterHasTargetAction(CharacterEntity thisCharacter, ActionType characterAction, bool targetDestruction)
        {
            ShipEntity ownShip = thisCharacter.shipEntity;
            ShipEntity oppositeShip = (ownShip != gameManager.defendingShipEntity) ? gameManager.defendingShipEntity : gameManager.attackingShipEntity;

            List<RoomEntity> fullRoomEntities = RoomEntitiesWithActionType(characterAction, oppositeShip, ownShip, targetDestruction);

            List<RoomEntity> result = new List<RoomEntity>();
            foreach (RoomEntity roomEntity in fullRoomEntities.ToArray())
            {
                if (roomEntity.GetCharacterPositionFromRoom(thisCharacter) != -1 || thisCharacter.TargetRoom.room.RoomId == roomEntity.room.RoomId)
                {
                    result.Add(roomEntity);
                }
            }

            return result;
        }

        /// <summary>
        /// YourShip actions always include destroyed rooms, and EnemyShip actions follow the flag.
        /// Any other category passes a null ship and so gets an empty list.
        /// </summary>
        public List<RoomEntity> RoomEntitiesWithActionType(ActionType actionType, ShipEntity targetShip, ShipEntity ownShip, bool includingDestructionRoom)
        {
            ShipEntity specificShip = null;

            if (actionType.ConditionTypeCategory == ConditionTypeCategory.YourShip)
            {
                specificShip = ownShip;
                includingDestructionRoom = true;
            }
            else if (actionType.ConditionTypeCategory == ConditionTypeCategory.EnemyShip)
            {
                specificShip = targetShip;
            }
            return GetRoomEntitiesWithRoomTypeFromShip(actionType.RoomType, specificShip, includingDestructionRoom);
        }

        /// <summary>
        /// Places an orbiting craft on an ellipse around its target ship with radii equal to the
        /// ship's width and height. The lap length orbitTime comes from FlightSpeed and the ship's
        /// shape, and time is the frames since arrival modulo that length. Defender orbits start at
        /// -π/2 and attacker orbits at π/2. Example: 60 frames into a 240-frame lap turns the angle
        /// by a quarter. Above the ship's centre the sprite is mirrored on x.
        /// </summary>
        public Vector2Double GetPositionOfCraftEntity(CraftEntity craftEntity)
        {
            ShipEntity targetShip = craftEntity.targetRoom.shipEntity;
            double speed = craftEntity.craft.CraftDesign.FlightSpeed * (targetShip.Width / (targetShip.Height + targetShip.Width)) / 2;
            int orbitTime = (int)((targetShip.Width * 1.5 * 2) / speed);

            int w = (int)(targetShip.Width);
            int h = (int)(targetShip.Height);

            int time = (currentFrame - craftEntity.craft.ArrivedFrame) % orbitTime;
            double angle = 0.0f;
            if (targetShip == gameManager.defendingShipEntity)
            {
                angle = (-(Math.PI / 2)) + ((time * 1d / orbitTime) * Math.PI * 2);
            }
            else
            {
                angle = ((Math.PI / 2)) + ((time * 1d / orbitTime) * Math.PI * 2);
            }
            Vector2Double newPosition = new Vector2Double(targetShip.Position.x + (w * Math.Cos(angle)), targetShip.Position.y + (h * Math.Sin(angle)));
            if (newPosition.y > targetShip.Position.y)
            {
                craftEntity.Scale = new Vector3(-Mathf.Abs(craftEntity.Scale.x), craftEntity.Scale.y, craftEntity.Scale.z);
            }
            else
            {
                craftEntity.Scale = new Vector3(Mathf.Abs(craftEntity.Scale.x), craftEntity.Scale.y, craftEntity.Scale.z);
            }
            return newPosition;
        }

        /// <summary>
        /// Each ship's ExposeValue is the opponent's detection minus its own cloaking. Example:
        /// enemy detection 5 against player cloaking 8 gives the player -3.
        /// </summary>
        public void CloakingCapacityChanged()
        {
            int playerDetect = gameManager.attackingShipEntity.DetectValue;
            int enemyCloak = gameManager.defendingShipEntity.CloakingValue;
            int enemyDetect = gameManager.defendingShipEntity.DetectValue;
            int playerCloak = gameManager.attackingShipEntity.CloakingValue;

            gameManager.attackingShipEntity.ExposeValue = enemyDetect - playerCloak;
            gameManager.defendingShipEntity.ExposeValue = playerDetect - enemyCloak;
        }

        /// <summary>
        /// Requests up to 100 battles with the current access token.
        /// </summary>
        public void DownloadBattles(SimpleManager.DownloadDelegate del = null, Action failAction = null)
        {
            StartCoroutine(DownloadBattles(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/ListBattles?take=100&skip=0&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del, failAction));
        }

        /// <summary>
        /// On a network error it reports failure through del. Otherwise it saves the reply to
        /// Battles.txt, parses it in RunActionAsync, and reports through SendTaskToMainThread. A
        /// reply that carries an errorMessage attribute leaves battleStack untouched and passes the
        /// message to del.
        /// </summary>
        IEnumerator DownloadBattles(string url, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWW w = new WWW(url);
            yield return w;
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                if (del != null)
                {
                    del(w.url, w.error, false, failAction);
                }
            }
            else
            {
                string xmlText = w.text;
                SaveXml("Battles.txt", xmlText);
                var sharedManager = Singleton<SharedManager>.Instance;
                sharedManager.RunActionAsync("Battles", () =>
                {
                    // The error text is whatever lies between errorMessage=" and the next quote
                    // mark.
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                    if (errorMessage == null)
                    {
                        battleStack.Clear();
                        var xmlReader = new XmlTextReader(new StringReader(xmlText));
                        while (!xmlReader.EOF)
                        {
                            if (xmlReader.Name == "Battle")
                            {
                                battleStack.Push(ParseBattle(xmlReader.ReadOuterXml()));
                            }
                            else
                            {
                                xmlReader.Read();
                            }
                        }
                        battlesDownloaded = true;
                        if (del != null)
                        {
                            sharedManager.SendTaskToMainThread(() =>
                            {
                                del(url, "Success", true, failAction);
                            });
                        }
                    }
                    else
                    {
                        if (del != null)
                        {
                            Singleton<SharedManager>.Instance.SendTaskToMainThread(() => del(url, errorMessage.Message, false, failAction));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Any finished outcome marks the battle as a replay. A time limit of 0 becomes 7200
        /// frames, which is 180 s at 40 frames per second.
        /// </summary>
        public Battle ParseBattle(string xml)
        {
            Battle thisBattle = PSObject.Deserialize<Battle>(xml);
            if (thisBattle.OutcomeType == OutcomeType.AttackerWon || thisBattle.OutcomeType == OutcomeType.DefenderWon || thisBattle.OutcomeType == OutcomeType.AttackerRetreated || thisBattle.OutcomeType == OutcomeType.Draw)
            {
                thisBattle.isReplay = true;
            }
            if (thisBattle.timeLimit == 0)
            {
                thisBattle.timeLimit = 7200;
            }
            return thisBattle;
        }

        /// <summary>
        /// Parses the cached Battles.txt the same way as a download. The URL is only passed on to
        /// del.
        /// </summary>
        public void LoadBattles(SimpleManager.DownloadDelegate del = null)
        {
            ReadBattlesXML(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/ListBattles?take=100&skip=0&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del);
        }

        void ReadBattlesXML(string url, SimpleManager.DownloadDelegate del)
        {
            var xmlText = LoadXML("Battles.txt");
            var sharedManager = Singleton<SharedManager>.Instance;
            sharedManager.RunActionAsync("Battle", () =>
            {
                battleStack.Clear();
                var xmlReader = new XmlTextReader(new StringReader(xmlText));
                while (!xmlReader.EOF)
                {
                    if (xmlReader.Name == "Battle")
                    {
                        battleStack.Push(ParseBattle(xmlReader.ReadOuterXml()));
                    }
                    else
                    {
                        xmlReader.Read();
                    }
                }
                battlesLoaded = true;
                if (del != null)
                {
                    sharedManager.SendTaskToMainThread(() =>
                    {
                        del(url, "Success", true, null);
                    });
                }
            });
        }

        /// <summary>
        /// Builds a checksum from the current time in the sortable "s" format plus the configured
        /// ChecksumKey, using BrivevanEncryptString, and sends both in the query and in the form.
        /// </summary>
        public void CreateBattle(SimpleManager.DownloadDelegate del)
        {
            var actualTime = Singleton<SharedManager>.Instance.CurrentTime();
            string clientDateTime = actualTime.ToString("s");
            string checksum = Singleton<SharedManager>.Instance.BrivevanEncryptString(clientDateTime + SingletonManager<Configuration>.Instance.ChecksumKey);
            StartCoroutine(CreateBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/CreateBattle3?clientDateTime=" + clientDateTime + "&checksum=" + checksum + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, clientDateTime, checksum, del));
        }

        /// <summary>
        /// Asks for a new match. On success it parses the battle, caches both ships' XML, and calls
        /// del only when the scene controller exists and both ships were read. When the reply holds
        /// no Battle, the error panel shows the server's message and its button returns to the main
        /// scene.
        /// </summary>
        IEnumerator CreateBattle(string url, string clientDateTime, string checksum, SimpleManager.DownloadDelegate del)
        {
            WWWForm form = new WWWForm();
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            Debug.LogWarning(url.Split('?')[0]);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                if (del != null)
                {
                    del(w.url, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Failed to find a match. Please try again later."), false);
                }
            }
            else
            {
                string xmlText = w.text;
                SaveXml("CreatedBattle.txt", xmlText);
                var sharedManager = Singleton<SharedManager>.Instance;
                var battleSceneUIManager = TempSingleton<BattleSceneUIManager>.Instance;
                var battleSceneController = TempSingleton<BattleSceneController>.Instance;
                sharedManager.RunActionAsync("CreatedBattle", delegate ()
                {
                    // Cleared first, so a reply without a Battle element ends with currentBattle
                    // null and the error branch runs.
                    currentBattle = null;
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                    var xmlReader = new XmlTextReader(new StringReader(xmlText));
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Battle")
                        {
                            currentBattle = ParseBattle(xmlReader.ReadOuterXml());
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                    sharedManager.SendTaskToMainThread(delegate ()
                    {
                        if (currentBattle != null)
                        {
                            if (currentBattle.AttackingShipXml != string.Empty)
                            {
                                SaveXml("PlayerShip.txt", currentBattle.AttackingShipXml);
                            }
                            if (currentBattle.DefendingShipXml != string.Empty)
                            {
                                SaveXml("EnemyShip.txt", currentBattle.DefendingShipXml);
                            }
                            if (del != null && battleSceneController != null && currentBattle.AttackingShip != null && currentBattle.DefendingShip != null)
                            {
                                del(url, "Success", true);
                            }
                        }
                        else
                        {
                            Action okAction = delegate ()
                            {
                                this.gameManager.GoToScene("MainScene");
                            };
                            battleSceneUIManager.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), errorMessage.Message, okAction);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Requests a revenge match against the given battle. The reply is handled like
        /// CreateBattle's and cached as RevengeBattle.txt.
        /// </summary>
        public void RevengeBattle(int battleId, SimpleManager.DownloadDelegate del)
        {
            StartCoroutine(RevengeBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/RevengeBattle2?battleId=" + battleId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId, del));
        }

        /// <summary>
        /// currentBattle is overwritten only if the reply contains a Battle element.
        /// </summary>
        IEnumerator RevengeBattle(string url, int battleId, SimpleManager.DownloadDelegate del)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            Debug.LogWarning(url.Split('?')[0]);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                if (del != null)
                {
                    del(w.url, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Failed to find a match. Please try again later."), false);
                }
            }
            else
            {
                string xmlText = w.text;
                SaveXml("RevengeBattle.txt", xmlText);
                var sharedManager = Singleton<SharedManager>.Instance;
                var battleSceneUIManager = TempSingleton<BattleSceneUIManager>.Instance;
                var battleSceneController = TempSingleton<BattleSceneController>.Instance;
                sharedManager.RunActionAsync("RevengeBattle", delegate ()
                {
                    ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;
                    var xmlReader = new XmlTextReader(new StringReader(xmlText));
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Battle")
                        {
                            currentBattle = ParseBattle(xmlReader.ReadOuterXml());
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                    sharedManager.SendTaskToMainThread(delegate ()
                    {
                        if (currentBattle != null)
                        {
                            if (currentBattle.AttackingShipXml != string.Empty)
                            {
                                SaveXml("PlayerShip.txt", currentBattle.AttackingShipXml);
                            }
                            if (currentBattle.DefendingShipXml != string.Empty)
                            {
                                SaveXml("EnemyShip.txt", currentBattle.DefendingShipXml);
                            }
                            if (del != null && battleSceneController != null && currentBattle.AttackingShip != null && currentBattle.DefendingShip != null)
                            {
                                del(url, "Success", true);
                            }
                        }
                        else
                        {
                            Action okAction = delegate ()
                            {
                                this.gameManager.GoToScene("MainScene");
                            };
                            battleSceneUIManager.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), errorMessage.Message, okAction);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// The checksum passed to Md5Sum combines the access token, currentBattle.BattleId, the
        /// time string and a fixed suffix, while the URL carries battleId. currentBattle must
        /// therefore be loaded before this is called.
        /// </summary>
        public void AcceptBattle(SimpleManager.DownloadDelegate del, int battleId, Action failAction = null)
        {
            var actualTime = Singleton<SharedManager>.Instance.CurrentTime();
            string clientDateTime = actualTime.ToString("s");
            string checksum = Singleton<SharedManager>.Instance.Md5Sum(SingletonManager<UserManager>.Instance.userLogin.accessToken + currentBattle.BattleId + clientDateTime + "brivevan");
            StartCoroutine(AcceptBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/AcceptBattle2?battleId=" + battleId + "&clientDateTime=" + clientDateTime + "&checksum=" + checksum + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId, clientDateTime, checksum, del, failAction));
        }

        /// <summary>
        /// A reply with an errorMessage attribute counts as a failure and passes the message to
        /// del.
        /// </summary>
        IEnumerator AcceptBattle(string url, int battleId, string clientDateTime, string checksum, SimpleManager.DownloadDelegate del, Action failAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                if (del != null)
                {
                    del(w.url, SingletonManager<LocalizationManager>.Instance.GetLocalizedText("An error has occured. Please try again later."), false, failAction);
                }
            }
            else
            {
                string xmlText = w.text;
                ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (del != null)
                {
                    if (errorMessage == null)
                    {
                        del(w.url, "Success", true, failAction);
                    }
                    else
                    {
                        del(w.url, errorMessage.Message, false, failAction);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same style of checksum as AcceptBattle, so currentBattle must be loaded here
        /// too.
        /// </summary>
        public void RejectBattle(int battleId, Action<ServerMessage> endAction = null)
        {
            var actualTime = Singleton<SharedManager>.Instance.CurrentTime();
            string clientDateTime = actualTime.ToString("s");
            string checksum = Singleton<SharedManager>.Instance.Md5Sum(SingletonManager<UserManager>.Instance.userLogin.accessToken + currentBattle.BattleId + clientDateTime + "brivevan");
            StartCoroutine(RejectBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService//RejectBattle2?battleId=" + battleId + "&clientDateTime=" + clientDateTime + "&checksum=" + checksum + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId, clientDateTime, checksum, endAction));
        }

        /// <summary>
        /// endAction receives a connection-failure message, the server's error message, or null
        /// when the reply has no errorMessage.
        /// </summary>
        IEnumerator RejectBattle(string url, int battleId, string clientDateTime, string checksum, Action<ServerMessage> endAction = null)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("clientDateTime", clientDateTime);
            form.AddField("checksum", checksum);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                ServerMessage msg = new ServerMessage(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Connection Failure."));

                if (endAction != null)
                {
                    endAction(msg);
                }
            }
            else
            {
                string xmlText = w.text;
                ServerMessage errorMessage = xmlText.Contains("errorMessage") ? new ServerMessage(xmlText.Split(new string[] { "errorMessage=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim()) : null;

                if (endAction != null)
                {
                    endAction(errorMessage);
                }
            }
        }


        /// <summary>
        /// Sums the local missile, room and character design values into three totals, using
        /// ConvertDoubleTo3DigitInt for fractional fields. It then concatenates them with the
        /// battle and ship ids, the access token and ChecksumKey, in a fixed order, and encrypts
        /// the string. Any change to the loaded design data changes the result.
        /// </summary>
        public string FinaliseChecksumWithDesigns(Battle battle)
        {
            int designTotal = 0;
            int shipUpgradeTotal = 0;
            int roomTimingTotal = 0;
            SharedManager sharedManager = Singleton<SharedManager>.Instance;

            foreach (MissileDesign o in SingletonManager<RoomManager>.Instance.missileDesignStack.ToArray())
            {
                designTotal += sharedManager.ConvertDoubleTo3DigitInt(o.SystemDamage);
                designTotal += sharedManager.ConvertDoubleTo3DigitInt(o.HullDamage);
                designTotal += sharedManager.ConvertDoubleTo3DigitInt(o.CharacterDamage);
                designTotal += o.EMPLength;
            }
            foreach (RoomDesign o in SingletonManager<RoomManager>.Instance.roomDesignStack.ToArray())
            {
                roomTimingTotal += o.ReloadTime;
                roomTimingTotal += o.DefaultDefenceBonus;
            }
            foreach (CharacterDesign o in SingletonManager<CharacterManager>.Instance.characterDesignList.ToArray())
            {
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Attack);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalAttack);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Repair);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalRepair);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Pilot);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Engine);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Shield);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Weapon);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.Research);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.SpecialAbilityArgument);
                shipUpgradeTotal += o.Hp;
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalPilot);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalEngine);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalShield);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalWeapon);
                shipUpgradeTotal += sharedManager.ConvertDoubleTo3DigitInt(o.FinalResearch);
                shipUpgradeTotal += o.SpecialAbilityFinalArgument;
                shipUpgradeTotal += o.FinalHp;
            }

            string checksum = sharedManager.BrivevanEncryptString(designTotal.ToString() + shipUpgradeTotal.ToString() + roomTimingTotal.ToString() + battle.BattleId.ToString() + battle.AttackingShipId.ToString() + battle.DefendingShipId.ToString() + SingletonManager<UserManager>.Instance.userLogin.accessToken + SingletonManager<Configuration>.Instance.ChecksumKey);
            return checksum;
        }

        // Use this when player waive / end battle to check the ship HP
        public void FinaliseBattle(Battle battle, int attackingShipHp, string manualCommands)
        {
            // Reports the outcome, end frame, attacking ship HP and checksum in the query, and the
            // manual commands in the body. The checksum is built only when the two ship ids
            // differ; otherwise an empty checksum is sent. The checksum reads currentBattle, while
            // the other values come from battle.
            int battleId = battle.BattleId;
            int clientOutcomeType = (int)battle.OutcomeType;
            int clientEndFrame = battle.BattleEndFrame;
            string checksum = string.Empty;
            if (battle.AttackingShipId != battle.DefendingShipId)
            {
                checksum = FinaliseChecksumWithDesigns(currentBattle);
            }
            else
            {
                Debug.LogWarning("Error: AttackingShipId(" + battle.AttackingShipId + ") == DefendingShipId(" + battle.DefendingShipId + ")");
            }
            Debug.LogWarning(manualCommands);
            StartCoroutine(FinaliseBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/FinaliseBattle7?battleId=" + battleId + "&clientOutcomeType=" + clientOutcomeType + "&clientEndFrame=" + clientEndFrame + "&attackingShipHp=" + attackingShipHp + "&checksum=" + checksum + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId, clientOutcomeType, clientEndFrame, attackingShipHp, checksum, manualCommands));
        }

        /// <summary>
        /// On failure, an error panel leads to the loading scene. On success, gameManager downloads
        /// the user data again.
        /// </summary>
        IEnumerator FinaliseBattle(string url, int battleId, int clientOutcomeType, int clientEndFrame, int attackingShipHp, string checksum, string manualCommands)
        {
            byte[] parameter = System.Text.Encoding.UTF8.GetBytes(manualCommands);
            WWW w = new WWW(url, parameter);
            Debug.LogWarning(w.url.Split('?')[0]);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
                if (uiManager != null)
                {
                    uiManager.ShowErrorPanel(SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Oops"), SingletonManager<LocalizationManager>.Instance.GetLocalizedText("Failed to download data from server."), delegate ()
                    {
                        gameManager.GoToScene("LoadingScene");
                    });
                }
            }
            else if (gameManager != null)
            {
                gameManager.EndBattleRedownloadUserData();
            }
        }

        /// <summary>
        /// Requests one page of PvP battles; for example take 25 and skip 25 asks for the second
        /// page.
        /// </summary>
        public void GetPvPBattles(int take = 25, int skip = 0)
        {
            StartCoroutine(GetPvPBattles(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/ListPvPBattles?take=" + take + "&skip=" + skip + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken));
        }

        /// <summary>
        /// The whole list is replaced with the parsed reply, which is also cached as
        /// PvPBattles.txt.
        /// </summary>
        IEnumerator GetPvPBattles(string url)
        {
            WWW w = new WWW(url);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.text + "12345");
            }
            else
            {
                string xmlText = w.text;
                SaveXml("PvPBattles.txt", xmlText);
                Singleton<SharedManager>.Instance.RunActionAsync("PvPBattles", delegate ()
                {
                    pvpBattles.Clear();
                    var xmlReader = new XmlTextReader(new StringReader(xmlText));
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Battle")
                        {
                            var thisBattle = ParseBattle(xmlReader.ReadOuterXml());
                            pvpBattles.Add(thisBattle);
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Keeps battles that ended on or after date. With defendingOnly, it keeps only battles the
        /// player defended, plus all challenge battles. The result is newest first by BattleDate
        /// and at most limit long, so 10 matches with limit 3 return the 3 newest. playerShip is
        /// only read when defendingOnly is set and the battle is not a challenge.
        /// </summary>
        public List<Battle> GetPvPBattlesFromDate(DateTime date, bool defendingOnly, int limit)
        {
            var filteredBattles = pvpBattles.FindAll(delegate (Battle thisBattle) { return (thisBattle.ChallengeDesign != null || !defendingOnly || thisBattle.DefendingShipId == SingletonManager<ShipManager>.Instance.playerShip.ShipId) && thisBattle.BattleEndDate >= date; });
            var sortedBattles = filteredBattles.OrderByDescending(b => b.BattleDate).ToList();
            return sortedBattles.GetRange(0, Mathf.Min(limit, sortedBattles.Count));
        }

        /// <summary>
        /// Requests one page of mission battles. The reply is handled like the PvP list, replacing
        /// missionBattles and caching MissionBattles.txt.
        /// </summary>
        public void GetMissionBattles(int take = 25, int skip = 0)
        {
            StartCoroutine(GetMissionBattles(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/ListMissionBattles?take=" + take + "&skip=" + skip + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken));
        }

        IEnumerator GetMissionBattles(string url)
        {
            WWW w = new WWW(url);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.text + "12345");
            }
            else
            {
                string xmlText = w.text;
                SaveXml("MissionBattles.txt", xmlText);
                Singleton<SharedManager>.Instance.RunActionAsync("MissionBattles", delegate ()
                {
                    missionBattles.Clear();
                    var xmlReader = new XmlTextReader(new StringReader(xmlText));
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Battle")
                        {
                            var thisBattle = ParseBattle(xmlReader.ReadOuterXml());
                            missionBattles.Add(thisBattle);
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Fetches one battle by id for replay.
        /// </summary>
        public void GetBattle(int battleId, SimpleManager.DownloadDelegate del)
        {
            StartCoroutine(GetBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/GetBattle?battleId=" + battleId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, del));
        }

        /// <summary>
        /// Parses the battle, queues both ships' XML to be saved, builds both Ship objects from
        /// that XML, and calls del only if both were read. The reply must contain a Battle element,
        /// because currentBattle is dereferenced directly afterwards.
        /// </summary>
        IEnumerator GetBattle(string url, SimpleManager.DownloadDelegate del)
        {
            WWW w = new WWW(url);
            yield return w;
            Debug.LogWarning(w.text);

            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.text + "12345");
                if (del != null)
                {
                    del(w.url, w.error, false);
                }
            }
            else
            {
                string xmlText = w.text;
                SaveXml("GetBattle.txt", xmlText);
                var sharedManager = Singleton<SharedManager>.Instance;
                var shipManager = SingletonManager<ShipManager>.Instance;
                sharedManager.RunActionAsync("GetBattle", delegate ()
                {
                    var xmlReader = new XmlTextReader(new StringReader(xmlText));
                    while (!xmlReader.EOF)
                    {
                        if (xmlReader.Name == "Battle")
                        {
                            currentBattle = ParseBattle(xmlReader.ReadOuterXml());
                            if (currentBattle.timeLimit == 0)
                            {
                                currentBattle.timeLimit = 7200;
                            }
                        }
                        else
                        {
                            xmlReader.Read();
                        }
                    }
                    sharedManager.SendTaskToMainThread(
                        delegate ()
                        {
                            SaveXml("PlayerShip.txt", currentBattle.AttackingShipXml);
                            SaveXml("EnemyShip.txt", currentBattle.DefendingShipXml);
                        });
                    currentBattle.AttackingShip = shipManager.ReadShip(String.Empty, currentBattle.AttackingShipXml, "Ship");
                    currentBattle.DefendingShip = shipManager.ReadShip(String.Empty, currentBattle.DefendingShipXml, "Ship");
                    if (del != null && currentBattle.AttackingShip != null && currentBattle.DefendingShip != null)
                    {
                        sharedManager.SendTaskToMainThread(() =>
                        {
                            del(url, "Success", true);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Gets the server's state for one frame, then either checks it or only counts it. A cached
        /// file under SyncTest/battleId is reused unless forceDownload is set or its
        /// ServerSettingVersion differs from the current setting; a missing attribute counts as 0.
        /// In either of those cases the file is deleted and downloaded again. With doSyncTest
        /// false, a cached frame is counted and the prefetch gate is reopened.
        /// </summary>
        public void SyncTestFrame(Battle syncBattle, int frame, bool doSyncTest = true, bool forceDownload = false)
        {
            if (syncBattle != null)
            {
                string savedFrameFile = SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/SyncTest/" + syncBattle.BattleId + "/" + frame + ".txt";
                if (System.IO.File.Exists(savedFrameFile))
                {
                    String savedContent = System.IO.File.ReadAllText(savedFrameFile);
                    string settingVersion = savedContent.Contains("ServerSettingVersion") ? savedContent.Split(new string[] { "ServerSettingVersion=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\"" }, StringSplitOptions.None)[0].Trim() : "0";
                    int savedVersion = int.Parse(settingVersion);
                    if (forceDownload || savedVersion != SingletonManager<SystemManager>.Instance.settings.ServerSettingVersion)
                    {
                        System.IO.File.Delete(savedFrameFile);
                        DownloadSyncTestFrame(syncBattle, frame, doSyncTest);
                        return;
                    }
                    else
                    {
                        if (doSyncTest)
                        {
                            Debug.LogWarning("Sync Testing Frame " + frame);
                            DoSyncTest(savedContent, syncBattle, frame);
                        }
                        else
                        {
                            totalSyncFramesDownloaded++;
                            syncTestDownloadAvailable = true;
                        }
                        return;
                    }
                }
                Debug.LogWarning("Download Sync Test Frame " + frame);
                DownloadSyncTestFrame(syncBattle, frame, doSyncTest);
            }
        }

        public void DownloadSyncTestFrame(Battle syncBattle, int frame, bool doSyncTest = true)
        {
            StartCoroutine(DownloadSyncTestFrame(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/RunFrame?battleId=" + syncBattle.BattleId + "&frameNumber=" + frame, syncBattle, frame, doSyncTest));
        }

        /// <summary>
        /// Fetches one server frame. Prefetch requests count as in flight, and they reopen the gate
        /// one real-time second after starting, so new prefetches start at most about once a
        /// second. A failed request starts a fresh download of the same frame. The reply is always
        /// saved, but it is only checked or counted if replayIterationId has not changed meanwhile.
        /// </summary>
        IEnumerator DownloadSyncTestFrame(string url, Battle syncBattle, int frame, bool doSyncTest = false)
        {
            int currentIterationId = replayIterationId;
            if (!doSyncTest)
            {
                concurrentSyncDownloads++;
            }
            WWW w = new WWW(url);
            yield return new WaitForSecondsRealtime(1);
            if (!doSyncTest)
            {
                syncTestDownloadAvailable = true;
            }
            yield return w;
            Debug.LogWarning(w.url);
            if (doSyncTest)
            {
                Debug.LogWarning(w.text);
            }

            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.text + "12345");
                DownloadSyncTestFrame(syncBattle, frame, doSyncTest);
            }
            else
            {
                string xmlText = w.text;
                if (!Directory.Exists(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/SyncTest/" + syncBattle.BattleId))
                {
                    Directory.CreateDirectory(SingletonManager<Configuration>.Instance.DeviceStoragePath + "/Data/" + SingletonManager<Configuration>.Instance.ServerName + "/SyncTest/" + syncBattle.BattleId);
                }
                SaveXml("SyncTest/" + syncBattle.BattleId + "/" + frame + ".txt", xmlText);
                if (currentIterationId == replayIterationId)
                {
                    if (doSyncTest)
                    {
                        Debug.LogWarning("Sync Testing Frame " + frame);
                        DoSyncTest(xmlText, syncBattle, frame);
                    }
                    else
                    {
                        concurrentSyncDownloads--;
                        totalSyncFramesDownloaded++;
                    }
                }
            }
        }

        private T ParseSyncObject<T>(string xml) where T : PSObject
        {
            return PSObject.Deserialize<T>(xml);
        }

        /// <summary>
        /// Parses the frame's ships, missiles and crafts in RunActionAsync, using three passes over
        /// the same text, then compares on the main thread. It checks both ships, then crafts and
        /// rocket missiles matched by id, and stops at the first mismatch. Local entities with no
        /// server counterpart are skipped. A pass resets the retries and unpauses. A failure forces
        /// a redownload and retest twice, and on the third failure it plays an error sound and
        /// shows the debug unpause button, leaving battlePause set.
        /// </summary>
        public void DoSyncTest(string xmlText, Battle syncBattle, int frame)
        {
            var shipManager = SingletonManager<ShipManager>.Instance;
            var sharedManager = Singleton<SharedManager>.Instance;
            sharedManager.RunActionAsync("SyncTest", delegate ()
            {
                var xmlReader = new XmlTextReader(new StringReader(xmlText));
                Ship attackingShip = null;
                Ship defendingShip = null;
                while (!xmlReader.EOF)
                {
                    if (xmlReader.Name == "Ship")
                    {
                        string syncShipXML = xmlReader.ReadOuterXml();
                        var syncShip = ParseSyncObject<Ship>(syncShipXML);
                        // Each server ship is prepared like a loaded ship before comparison. Its
                        // rooms are linked back to it and its room actions and characters are
                        // initialised.
                        shipManager.InitShip(syncShip);
                        foreach (Room syncRoom in syncShip.Rooms.ToArray())
                        {
                            syncRoom.ship = syncShip;
                        }
                        syncShip.ArrangeRoomActions();
                        foreach (Character syncCharacter in syncShip.Characters.ToArray())
                        {
                            syncCharacter.InitializeCharacter();
                        }
                        // Any ship whose id is not the attacker's is treated as the defender.
                        if (syncShip.ShipId == syncBattle.AttackingShipId)
                        {
                            attackingShip = syncShip;
                            sharedManager.SendTaskToMainThread(() =>
                            {
                                SaveXml("SyncTestAttackingShip.txt", syncShipXML);
                            });
                        }
                        else
                        {
                            defendingShip = syncShip;
                            sharedManager.SendTaskToMainThread(() =>
                            {
                                SaveXml("SyncTestDefendingShip.txt", syncShipXML);
                            });
                        }
                    }
                    else
                    {
                        xmlReader.Read();
                    }
                }
                var syncMissiles = new List<Missile>();
                var syncCrafts = new List<Craft>();

                var missileXmlReader = new XmlTextReader(new StringReader(xmlText));
                while (!missileXmlReader.EOF)
                {
                    if (missileXmlReader.Name == "Missile")
                    {
                        var syncMissile = ParseSyncObject<Missile>(missileXmlReader.ReadOuterXml());
                        syncMissiles.Add(syncMissile);
                    }
                    else
                    {
                        missileXmlReader.Read();
                    }
                }

                var craftXmlReader = new XmlTextReader(new StringReader(xmlText));
                while (!craftXmlReader.EOF)
                {
                    if (craftXmlReader.Name == "Craft")
                    {
                        var syncCraft = ParseSyncObject<Craft>(craftXmlReader.ReadOuterXml());
                        syncCrafts.Add(syncCraft);
                    }
                    else
                    {
                        craftXmlReader.Read();
                    }
                }

                sharedManager.SendTaskToMainThread(() =>
                {
                    bool allIsFineShipsCraftsFound = true;
                    allIsFineShipsCraftsFound = allIsFineShipsCraftsFound ? CompareShips(gameManager.attackingShipEntity, attackingShip) : false;
                    allIsFineShipsCraftsFound = allIsFineShipsCraftsFound ? CompareShips(gameManager.defendingShipEntity, defendingShip) : false;

                    foreach (GameEntity obj in craftObjects.ToArray())
                    {
                        if (obj.gameEntityType == GameEntityType.Craft)
                        {
                            var craftEntity = obj as CraftEntity;
                            foreach (Craft syncCraft in syncCrafts.ToArray())
                            {
                                if (allIsFineShipsCraftsFound)
                                {
                                    if (craftEntity.craft.CraftId == syncCraft.CraftId)
                                    {
                                        allIsFineShipsCraftsFound = CompareCrafts(craftEntity, syncCraft);
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }

                    foreach (GameEntity obj in missileObjects.ToArray())
                    {
                        // Only Rocket entities are compared with the server's missiles.
                        if (obj.gameEntityType == GameEntityType.Rocket)
                        {
                            var missileEntity = obj as MissileEntity;
                            foreach (Missile syncMissile in syncMissiles.ToArray())
                            {
                                if (allIsFineShipsCraftsFound)
                                {
                                    if (missileEntity.MissileId == syncMissile.MissileId)
                                    {
                                        allIsFineShipsCraftsFound = CompareMissiles(missileEntity, syncMissile);
                                        break;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (allIsFineShipsCraftsFound)
                    {
                        secondTest = false;
                        thirdTest = false;
                        UnpauseBattle();
                    }
                    else
                    {
                        if (secondTest)
                        {
                            thirdTest = true;
                            secondTest = false;
                            Debug.LogWarning("2nd attempt to redownload and retest Sync Test frame " + frame);
                            SyncTestFrame(currentBattle, frame, true, true);
                        }
                        else
                        {
                            if (!secondTest && !thirdTest)
                            {
                                secondTest = true;
                                Debug.LogWarning("1st attempt to redownload and retest Sync Test frame " + frame);
                                SyncTestFrame(currentBattle, frame, true, true);
                            }
                            else
                            {
                                SingletonManager<SoundManager>.Instance.PlaySound("error.wav", new Vector3());
                                Debug.LogWarning("SyncTest Failed");
                                uiManager.debugUnpauseButton.SetActive(true);
                                secondTest = false;
                                thirdTest = false;
                            }
                        }

                    }
                });
            });
        }

        public void UnpauseBattle()
        {
            battlePause = false;
        }

        /// <summary>
        /// Compares ship HP, with negative server HP read as 0, shield and centre with a tolerance
        /// of 0.01. It returns at once if any of these differ. Then it checks rooms, characters and
        /// lifts matched by id and returns false at the first one that fails. Within one
        /// comparison, every differing field is logged before the result is returned.
        /// </summary>
        public bool CompareShips(ShipEntity comparedShipEntity, Ship syncShip)
        {
            bool allIsFine = true;
            double syncHp = Math.Max(0, syncShip.Hp);
            if (syncHp != comparedShipEntity.Hp && Math.Abs(syncHp - comparedShipEntity.Hp) > 0.01)
            {
                Debug.LogWarning(comparedShipEntity.name + " HP Not Equal:" + syncShip.Hp + "/=" + comparedShipEntity.Hp);
                allIsFine = false;
            }
            if (syncShip.Shield != comparedShipEntity.shield && Math.Abs(syncShip.Shield - comparedShipEntity.shield) > 0.01)
            {
                Debug.LogWarning(comparedShipEntity.name + " Shield Not Equal:" + syncShip.Shield + "/=" + comparedShipEntity.shield);
                allIsFine = false;
            }
            if (syncShip.CenterX != comparedShipEntity.Position.x && Math.Abs(syncShip.CenterX - comparedShipEntity.Position.x) > 0.01)
            {
                Debug.LogWarning(comparedShipEntity.name + " CenterX Not Equal:" + syncShip.CenterX + "/=" + comparedShipEntity.Position.x);
                allIsFine = false;
            }
            if (syncShip.CenterY != comparedShipEntity.Position.y && Math.Abs(syncShip.CenterY - comparedShipEntity.Position.y) > 0.01)
            {
                Debug.LogWarning(comparedShipEntity.name + " CenterY Not Equal:" + syncShip.CenterY + "/=" + comparedShipEntity.Position.y);
                allIsFine = false;
            }

            if (!allIsFine)
            {
                return allIsFine;
            }

            foreach (RoomEntity comparedRoomEntity in comparedShipEntity.roomEntities.ToArray())
            {
                foreach (Room syncRoom in syncShip.Rooms.ToArray())
                {
                    if (comparedRoomEntity.room.RoomId == syncRoom.RoomId)
                    {
                        if (!CompareRooms(comparedRoomEntity, syncRoom))
                        {
                            return false;
                        }
                        break;
                    }
                }
            }

            foreach (CharacterEntity comparedCharacterEntity in comparedShipEntity.characterEntities.ToArray())
            {
                foreach (Character syncCharacter in syncShip.Characters.ToArray())
                {
                    if (comparedCharacterEntity.Character.CharacterId == syncCharacter.CharacterId)
                    {
                        if (!CompareCharacters(comparedCharacterEntity, syncCharacter))
                        {
                            return false;
                        }
                        break;
                    }
                }
            }

            foreach (LiftEntity comparedLiftEntity in comparedShipEntity.lifts.ToArray())
            {
                foreach (Lift syncLift in syncShip.Lifts.ToArray())
                {
                    if (comparedLiftEntity.originRoomId == syncLift.OriginRoomId)
                    {
                        if (!CompareLifts(comparedLiftEntity, syncLift, syncShip))
                        {
                            return false;
                        }
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Defender rooms are stored mirrored on the server, so the server column is flipped before
        /// comparing. Example: on a 20-column ship, a 2-column room at server column 3 maps to 20 -
        /// 1 - 3 - 1 = 15. HP is compared exactly against SystemPower. Progress is compared capped
        /// at 1, with a tolerance of 0.0001.
        /// </summary>
        public bool CompareRooms(RoomEntity comparedRoomEntity, Room syncRoom)
        {
            bool allIsFine = true;
            int column = syncRoom.ship.ShipId != defendingShip.ShipId ? syncRoom.Column : syncRoom.ship.columns - 1 - syncRoom.Column - (syncRoom.RoomDesign.Columns - 1);
            if (syncRoom.RoomStatus != comparedRoomEntity.room.RoomStatus)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Invalid Room Status: " + syncRoom.RoomStatus + "/=" + comparedRoomEntity.room.RoomStatus);
                allIsFine = false;
            }

            if (syncRoom.Row != comparedRoomEntity.room.Row || column != comparedRoomEntity.room.Column)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Grid Position Invalid: (" + column + "," + syncRoom.Row + ") /= (" + comparedRoomEntity.room.Column + "," + comparedRoomEntity.room.Row + ")");
                allIsFine = false;
            }

            if (syncRoom.CenterX != comparedRoomEntity.PositionInWorld.x || syncRoom.CenterY != comparedRoomEntity.PositionInWorld.y)
            {
                if (Math.Abs(syncRoom.CenterX - comparedRoomEntity.PositionInWorld.x) > 0.01 || Math.Abs(syncRoom.CenterY - comparedRoomEntity.PositionInWorld.y) > 0.01)
                {
                    Debug.LogWarning(comparedRoomEntity.name + " World Position Invalid: (" + syncRoom.CenterX + "," + syncRoom.CenterY + ") /= (" + comparedRoomEntity.PositionInWorld.x + "," + comparedRoomEntity.PositionInWorld.y + ")");
                    allIsFine = false;
                }
            }

            if (syncRoom.SystemPower != comparedRoomEntity.Hp)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Invalid Hp: " + syncRoom.SystemPower + "/=" + comparedRoomEntity.Hp);
                allIsFine = false;
            }

            if (syncRoom.CapacityUsed != comparedRoomEntity.room.CapacityUsed)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Invalid Capacity Used: " + syncRoom.CapacityUsed + "/=" + comparedRoomEntity.room.CapacityUsed);
                allIsFine = false;
            }

            // A mismatch is reported when the local room has a target the server lacks, or a
            // different one. A server target with no local target is not reported.
            if ((syncRoom.TargetRoomId == 0 && comparedRoomEntity.TargetRoom != null) ||
                (comparedRoomEntity.TargetRoom != null && syncRoom.TargetRoomId != comparedRoomEntity.TargetRoom.room.RoomId))
            {
                Debug.LogWarning(comparedRoomEntity.name + " Invalid TargetRoomId: " + syncRoom.TargetRoomId + "/=" + (comparedRoomEntity.TargetRoom != null ? comparedRoomEntity.TargetRoom.room.RoomId : 0));
                allIsFine = false;
            }

            if (syncRoom.AssignedPower != comparedRoomEntity.AssignedPower)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Invalid Assigned Power: " + syncRoom.AssignedPower + "/=" + comparedRoomEntity.AssignedPower);
                allIsFine = false;
            }

            if (syncRoom.Progress != comparedRoomEntity.room.Progress && Math.Abs(Math.Min(1, syncRoom.Progress) - Math.Min(1, comparedRoomEntity.room.Progress)) > 0.0001)
            {
                Debug.LogWarning(comparedRoomEntity.name + " Progress Not Equal:" + syncRoom.Progress + "/=" + comparedRoomEntity.room.Progress);
                allIsFine = false;
            }
            if (comparedRoomEntity.room.RoomDesign.RoomType == RoomType.AntiCraft)
            {
                var comparedAntiCraft = comparedRoomEntity as AntiCraftRoomEntity;
                if (comparedAntiCraft.targetCraft != null && syncRoom.TargetCraftId != 0 && syncRoom.TargetCraftId != comparedAntiCraft.targetCraft.craft.CraftId)
                {
                    Debug.LogWarning(comparedAntiCraft.name + " Invalid TargetCraftId:" + syncRoom.TargetCraftId + "/=" + comparedAntiCraft.targetCraft.craft.CraftId);
                    allIsFine = false;
                }
            }
            return allIsFine;
        }

        /// <summary>
        /// Level, stamina, fatigue and room ids must match exactly, while HP and ship-relative
        /// coordinates allow 0.01. The character's CurrentRoom and TargetRoom must both be set.
        /// </summary>
        public bool CompareCharacters(CharacterEntity comparedCharacterEntity, Character syncCharacter)
        {
            bool allIsFine = true;
            if (syncCharacter.Level != comparedCharacterEntity.Character.Level)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character Level: " + syncCharacter.Level + "/=" + comparedCharacterEntity.Character.Level);
                allIsFine = false;
            }
            if (syncCharacter.BattleCharacterHp != comparedCharacterEntity.Hp && Math.Abs(syncCharacter.BattleCharacterHp - comparedCharacterEntity.Hp) > 0.01)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character Hp: " + syncCharacter.BattleCharacterHp + "/=" + comparedCharacterEntity.Hp);
                allIsFine = false;
            }
            if (syncCharacter.Stamina != comparedCharacterEntity.Character.Stamina)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character Stamina: " + syncCharacter.Stamina + "/=" + comparedCharacterEntity.Character.Stamina);
                allIsFine = false;
            }

            if (syncCharacter.RoomId != comparedCharacterEntity.CurrentRoom.room.RoomId)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character RoomId: " + syncCharacter.RoomId + "/=" + comparedCharacterEntity.CurrentRoom.room.RoomId);
                allIsFine = false;
            }
            if (syncCharacter.TargetRoomId != comparedCharacterEntity.TargetRoom.room.RoomId)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character TargetRoomId: " + syncCharacter.TargetRoomId + "/=" + comparedCharacterEntity.TargetRoom.room.RoomId);
                allIsFine = false;
            }
            if (syncCharacter.Fatigue != comparedCharacterEntity.Character.Fatigue)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " Invalid Character Fatigue: " + syncCharacter.Fatigue + "/=" + comparedCharacterEntity.Character.Fatigue);
                allIsFine = false;
            }
            if (syncCharacter.XCoordinateShipRelative != comparedCharacterEntity.XCoordinateShipRelative && Math.Abs(syncCharacter.XCoordinateShipRelative - comparedCharacterEntity.XCoordinateShipRelative) > 0.01)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " XCoordinateShipRelative Not Equal:" + syncCharacter.XCoordinateShipRelative + "/=" + comparedCharacterEntity.XCoordinateShipRelative);
                allIsFine = false;
            }
            if (syncCharacter.YCoordinateShipRelative != comparedCharacterEntity.YCoordinateShipRelative && Math.Abs(syncCharacter.YCoordinateShipRelative - comparedCharacterEntity.YCoordinateShipRelative) > 0.01)
            {
                Debug.LogWarning(comparedCharacterEntity.name + " YCoordinateShipRelative Not Equal:" + syncCharacter.YCoordinateShipRelative + "/=" + comparedCharacterEntity.YCoordinateShipRelative);
                allIsFine = false;
            }
            return allIsFine;
        }

        /// <summary>
        /// Defender lifts are mirrored the same way as rooms: on a 20-column ship, XInGrid 4 maps
        /// to column 15, and the x pixel position is read from the ship's width minus the anchored
        /// x.
        /// </summary>
        public bool CompareLifts(LiftEntity comparedLiftEntity, Lift syncLift, Ship syncLiftShip)
        {
            bool allIsFine = true;
            int column = syncLiftShip.ShipId != defendingShip.ShipId ? syncLift.XInGrid : syncLiftShip.columns - 1 - syncLift.XInGrid;
            if (syncLift.Speed != comparedLiftEntity.speed && Math.Abs(syncLift.Speed - comparedLiftEntity.speed) > 0.0001)
            {
                Debug.LogWarning(comparedLiftEntity.name + " Speed Not Equal:" + syncLift.Speed + "/=" + comparedLiftEntity.speed);
                allIsFine = false;
            }
            if (column != comparedLiftEntity.room.Column)
            {
                Debug.LogWarning(comparedLiftEntity.name + " Column Not Equal:" + column + "/=" + comparedLiftEntity.room.Column);
                allIsFine = false;
            }

            if (syncLift.YInGrid != comparedLiftEntity.room.Row)
            {
                Debug.LogWarning(comparedLiftEntity.name + " Row Not Equal:" + syncLift.YInGrid + "/=" + comparedLiftEntity.room.Row);
                allIsFine = false;
            }
            float posX = (syncLiftShip.ShipId == defendingShip.ShipId) ? (float)comparedLiftEntity.shipEntity.Width - comparedLiftEntity.GetComponent<RectTransform>().anchoredPosition.x : comparedLiftEntity.GetComponent<RectTransform>().anchoredPosition.x;
            if (syncLift.XInPixels != posX && Math.Abs(syncLift.XInPixels - posX) > 0.01)
            {
                Debug.LogWarning(comparedLiftEntity.name + " PosX Not Equal:" + syncLift.XInPixels + "/=" + posX);
                allIsFine = false;
            }
            float posY = comparedLiftEntity.GetComponent<RectTransform>().anchoredPosition.y;
            if (syncLift.YInPixels != posY && Math.Abs(syncLift.YInPixels - posY) > 0.01f)
            {
                Debug.LogWarning(comparedLiftEntity.name + " PosY Not Equal:" + syncLift.YInPixels + "/=" + posY);
                allIsFine = false;
            }
            return allIsFine;
        }

        /// <summary>
        /// The target room id must match exactly, and the position allows a difference of 0.01 on
        /// each axis. The local missile must have a target room.
        /// </summary>
        public bool CompareMissiles(MissileEntity comparedMissileEntity, Missile syncMissile)
        {
            bool allIsFine = true;
            if (syncMissile.TargetRoomId != comparedMissileEntity.targetRoom.room.RoomId)
            {
                Debug.LogWarning(comparedMissileEntity.name + " TargetRoomId Not Equal:" + syncMissile.TargetRoomId + "/=" + comparedMissileEntity.targetRoom.room.RoomId);
                allIsFine = false;
            }
            if (syncMissile.PositionX != comparedMissileEntity.Position.x && Math.Abs(syncMissile.PositionX - comparedMissileEntity.Position.x) > 0.01)
            {
                Debug.LogWarning(comparedMissileEntity.name + " PositionX Not Equal:" + syncMissile.PositionX + "/=" + comparedMissileEntity.Position.x);
                allIsFine = false;
            }
            if (syncMissile.PositionY != comparedMissileEntity.Position.y && Math.Abs(syncMissile.PositionY - comparedMissileEntity.Position.y) > 0.01)
            {
                Debug.LogWarning(comparedMissileEntity.name + " PositionY Not Equal:" + syncMissile.PositionY + "/=" + comparedMissileEntity.Position.y);
                allIsFine = false;
            }
            return allIsFine;
        }

        /// <summary>
        /// Besides target and position, HP and progress (capped at 1) are compared within
        /// tolerance, and ArrivedFrame must match exactly.
        /// </summary>
        public bool CompareCrafts(CraftEntity comparedCraftEntity, Craft syncCraft)
        {
            bool allIsFine = true;
            if (syncCraft.TargetRoomId != comparedCraftEntity.targetRoom.room.RoomId)
            {
                Debug.LogWarning(comparedCraftEntity.name + " TargetRoomId Not Equal:" + syncCraft.TargetRoomId + "/=" + comparedCraftEntity.targetRoom.room.RoomId);
                allIsFine = false;
            }
            if (syncCraft.PositionX != comparedCraftEntity.Position.x && Math.Abs(syncCraft.PositionX - comparedCraftEntity.Position.x) > 0.01)
            {
                Debug.LogWarning(comparedCraftEntity.name + " PositionX Not Equal:" + syncCraft.PositionX + "/=" + comparedCraftEntity.Position.x);
                allIsFine = false;
            }
            if (syncCraft.PositionY != comparedCraftEntity.Position.y && Math.Abs(syncCraft.PositionY - comparedCraftEntity.Position.y) > 0.01)
            {
                Debug.LogWarning(comparedCraftEntity.name + " PositionY Not Equal:" + syncCraft.PositionY + "/=" + comparedCraftEntity.Position.y);
                allIsFine = false;
            }
            if (syncCraft.Hp != comparedCraftEntity.Hp && Math.Abs(syncCraft.Hp - comparedCraftEntity.Hp) > 0.01)
            {
                Debug.LogWarning(comparedCraftEntity.name + " HP Not Equal:" + syncCraft.Hp + "/=" + comparedCraftEntity.Hp);
                allIsFine = false;
            }
            if (syncCraft.Progress != comparedCraftEntity.craft.Progress && Math.Abs(Math.Min(1, syncCraft.Progress) - Math.Min(1, comparedCraftEntity.craft.Progress)) > 0.0001)
            {
                Debug.LogWarning(comparedCraftEntity.name + " Progress Not Equal:" + syncCraft.Progress + "/=" + comparedCraftEntity.craft.Progress);
                allIsFine = false;
            }
            if (syncCraft.ArrivedFrame != comparedCraftEntity.craft.ArrivedFrame)
            {
                Debug.LogWarning(comparedCraftEntity.name + " ArrivedFrame Not Equal:" + syncCraft.ArrivedFrame + "/=" + comparedCraftEntity.craft.ArrivedFrame);
                allIsFine = false;
            }
            return allIsFine;
        }

        /// <summary>
        /// Returns the battles in battleStack with this mission design id, most recently pushed
        /// first.
        /// </summary>
        public List<Battle> GetBattlesWithMissionDesignId(int missionDesignId)
        {
            List<Battle> thisList = new List<Battle>();
            foreach (Battle thisBattle in battleStack.ToArray())
            {
                if (thisBattle.MissionDesignId == missionDesignId)
                {
                    thisList.Add(thisBattle);
                }
            }
            return thisList;
        }

        /// <summary>
        /// Posts a scan request for the battle. Only errors are acted on, by printing them; the
        /// reply is not otherwise used.
        /// </summary>
        public void ScanBattle(int battleId)
        {
            StartCoroutine(ScanBattle(SingletonManager<Configuration>.Instance.ServerUrl + "/BattleService/ScanBattle?battleId=" + battleId + "&accessToken=" + SingletonManager<UserManager>.Instance.userLogin.accessToken, battleId));
        }

        IEnumerator ScanBattle(string url, int battleId)
        {
            WWWForm form = new WWWForm();
            form.AddField("battleId", battleId);
            form.AddField("accessToken", SingletonManager<UserManager>.Instance.userLogin.accessToken);

            WWW w = new WWW(url, form);
            yield return w;
            Debug.LogWarning(w.text);
            if (!string.IsNullOrEmpty(w.error))
            {
                print("Error .. " + w.error + "12345");
            }
        }
    }
}
