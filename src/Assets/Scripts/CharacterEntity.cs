/*
 * Drives one crew member's on-screen body: it mirrors a Character record onto the part objects in
 * parts (index 0 head, 1 body, 2 legs), moves the body grid by grid over its current ship during
 * battle frames, and draws bars, icons, countdowns and effects around it. In battle, RunNextFrame
 * replays commands stamped with the current frame, lets TargetEventChoose pick a room from the
 * character's condition and action list, then RunActions walks the path, spends stamina on extra
 * steps and checks the super power. GoToRoom and GoToPoint build the path from the ship's
 * pathfinding, lift and teleport logic, and Walk and StepNone consume it. Outside battle the same
 * object wanders in its room and shows training, donation and merge countdowns; in adventure mode
 * it counts down an action cooldown. Character must be assigned before most members run, since
 * nearly all of them read it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using UnityEngine.SceneManagement;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

namespace PixelStarships
{
	public class CharacterEntity : GameEntity
	{
		/// <summary>
		/// BeginWanderCoroutine subtracts 50 from a random value in these X ranges, so
		/// wanderMinX..50 gives an offset at or below zero and 50..wanderMaxX one at or above zero;
		/// the period pair is the extra random pause, in seconds, added after each walk.
		/// </summary>
		[HideInInspector]
		public float wanderMinX = 20;
		[HideInInspector]
		public float wanderMaxX = 85;
		[HideInInspector]
		public float wanderPeriodMin = 5;
		[HideInInspector]
		public float wanderPeriodMax = 10;

		/// <summary>
		/// Invoked by CharacterDie after the explosion effects are spawned and before IsAlive is
		/// cleared.
		/// </summary>
		public delegate void CharacterDeathDelegate(CharacterEntity characterEntity); 

		private Character _character;
		/// <summary>
		/// The Character setter copies _character.parts[i] into each entry, so the record must have
		/// at least as many parts as this array; CharacterDie relies on index 0 being the head, 1
		/// the body and 2 the legs.
		/// </summary>
		public CharacterPartObject[] parts;
		public GameObject container;
		public GameObject barFrame;
        public GameObject bar;
        public GameObject levelUpIcon;
		public GameObject superPowerIcon;
		public GameObject allianceIcon;
		public GameObject notification;
		public GameObject notificationIcon;
		public GameObject bubbleFrame;
		public GameObject bubbleIcon;
		public GameObject groundCircle;
		public GameObject selectionArrow;
		public GameObject mergeImage;
		public GameObject statsPanel;
		public Text notificationText;
		public Text barText;

		public bool wander;
		public bool tinting;
		public bool flipped;

		public SortType sortType;

		/// <summary>
		/// Start replaces this with the bar image's own color; ResetToDefault and
		/// AnimateLevelUpReady restore the bar to it.
		/// </summary>
		private Color barColor = new Color(127.5f, 0f, 127.5f);
		private CharacterStatus status;
		public bool inBattle;
		public bool moved;
		public bool isWaitingLift;
		public bool isTurning;
		public bool isTargetingAnotherShip;
		public bool isManualUsePower;
		/// <summary>
		/// Counts frames spent in Action status on the target grid; RunActions triggers the ship's
		/// room action at 40 and resets it, and the Action and Move status changes also reset it.
		/// </summary>
		public int actionCounter;

		/// <summary>
		/// previousGrid is the last grid popped from path, currentGrid the grid under Position
		/// (kept current by Walk and StepNone), and targetGrid the destination set by GoToPoint.
		/// </summary>
		public Grid previousGrid;
		public Grid currentGrid;
		public Grid targetGrid;
		/// <summary>
		/// path[0] is always the next grid to reach; CharacterDie sets the list to null.
		/// </summary>
		public List<Grid> path = new List<Grid>();
		/// <summary>
		/// Cached route from the current grid to the home ship's teleport point; TargetEvent only
		/// recomputes it while it is empty.
		/// </summary>
		public List<Grid> teleportPath = new List<Grid>();
		/// <summary>
		/// Rooms for which pathfinding returned an empty route; TargetEvent skips them in later
		/// nearest-room searches.
		/// </summary>
		public List<RoomEntity> noPathRoom = new List<RoomEntity>();
		/// <summary>
		/// Zero means the super power has not been used in this battle; otherwise it holds the
		/// battle frame of use, which CheckUsePower compares against during a replay.
		/// </summary>
		public int usePowerFrame = 0;
		public bool showsStats = true;
		private bool _showHp = true;

		public CharacterControlMode controlMode;

		public CharacterDeathDelegate characterDeathDelegate;

		public ShipEntity currentShip;

		public AdventureCommand adventureCommand;
		/// <summary>
		/// Counts down once per AdventureCheck call; zero means the character may act.
		/// </summary>
		public int adventureActionCooldownTimer = 0;
		private const int maxAdventureCooldownTime = 100;

		/// <summary>
		/// speed begins at 1 position unit per step; Walk switches it between 1 and the ship's
		/// vertical speed for this character.
		/// </summary>
		public CharacterEntity()
		{
			gameEntityType = GameEntityType.Character;
			speed = 1;
		}

		private double _XCoordinateShipRelative;
		private double _YCoordinateShipRelative;
		private bool _isWorming;

		private RoomEntity _currentRoom;
		public RoomEntity CurrentRoom
		{
			get { return _currentRoom; }
			set { _currentRoom = value; }
		}

		private RoomEntity _targetRoom;
		/// <summary>
		/// The setter keeps Character.TargetRoomId in step with the room, writing 0 for no room, so
		/// it needs Character to be set first.
		/// </summary>
		public RoomEntity TargetRoom
		{
			get { return _targetRoom; }
			set { 
				_targetRoom = value;
				if (_targetRoom != null) 
				    Character.TargetRoomId = _targetRoom.room.RoomId;
			    else
				    Character.TargetRoomId = 0;
			}
		}

		public RoomEntity delegateRoomEntity;

		private bool showingStatsPanel;

		/// <summary>
		/// currentShip is the ship the body stands on, shipEntity the home ship inherited from
		/// GameEntity; they differ after a teleport.
		/// </summary>
		public bool IsOnAnotherShip
		{
			get
			{
				return currentShip != shipEntity;
			}
		}

		public override int Id
		{
			get
			{
				return Character.CharacterId;
			}
		}

		/// <summary>
		/// Setting Position also moves the transform, keeping its current z so draw order is not
		/// disturbed.
		/// </summary>
		public override Vector2Double Position
		{
			get
			{
				return base.Position;
			}
			set 
			{ 
				base.Position = value; 
				base.transform.localPosition = new Vector3((float)value.x, (float)value.y, base.transform.localPosition.z);
			}
		}

		/// <summary>
		/// Only a change of value acts: leaving a corridor (true to false) re-applies equipment
		/// sprites and switches every part back to walk sprites. Walk sets this each step from the
		/// current room type.
		/// </summary>
		public bool IsWorming 
		{
			get 
			{ 
				return _isWorming; 
			}
			set
			{ 
				if (_isWorming == value)
					return;
				
				_isWorming = value;

				if (!_isWorming)
				{
					ShowGears();
					foreach (CharacterPartObject part in parts)
						part.ShowWalk();
				}
			}
		}

		/// <summary>
		/// Hides the bar frame through its CanvasGroup alpha and raycast blocking rather than
		/// deactivating the object, so its children keep their state.
		/// </summary>
		public bool ShowHp
		{
			get 
			{ 
				return _showHp; 
			}
			set
			{
				_showHp = value;

				if (_showHp)
				{
					barFrame.GetComponent<CanvasGroup>().alpha = 1;
					barFrame.GetComponent<CanvasGroup>().blocksRaycasts = true;
				}
				else
				{
					barFrame.GetComponent<CanvasGroup>().alpha = 0;
					barFrame.GetComponent<CanvasGroup>().blocksRaycasts = false;
				}
			}
		}

		/// <summary>
		/// GetCharacterPositionFromRoom gives a 1-based slot, and the result is the centre of that
		/// slot: slot 3 with grid width w gives 2w + w/2 = 2.5w. With no room the first slot's
		/// centre w/2 is returned. The value is rounded to two digits.
		/// </summary>
		public double X
		{
			get 
			{
				int i = CurrentRoom != null ? CurrentRoom.GetCharacterPositionFromRoom (this) : 0;
				if (CurrentRoom != null && Character.CharacterId == 6566756) {
					Debug.LogWarning (CurrentRoom.name + " : " + i);
				}
				double value = CurrentRoom != null ? (i - 1) * Grid.GRID_WIDTH + Grid.GRID_WIDTH / 2d : Grid.GRID_WIDTH / 2d;
				return SharedManager.Instance.RoundDoubleToDigits (value, 2);
			}
		}

		/// <summary>
		/// Position is measured from the ship's centre; this shifts it to the ship's left edge,
		/// mirroring it when the ship's x scale is negative. With Width 100 and x 10 the result is
		/// 60, or 40 for a mirrored ship.
		/// </summary>
		public double XCoordinateShipRelative
		{
			get 
			{
				_XCoordinateShipRelative = currentShip.gameObject.transform.localScale.x < 0 ? (currentShip.Width / 2 - (Position.x)) : (currentShip.Width / 2 + (Position.x));
				return SharedManager.Instance.RoundDoubleToDigits(_XCoordinateShipRelative, 2);
			}
		}

		/// <summary>
		/// Moves the origin from the ship's centre to its bottom: Height 80 and y -10 give 30,
		/// rounded to two digits.
		/// </summary>
		public double YCoordinateShipRelative {
			get { 
				_YCoordinateShipRelative = currentShip.Height / 2 + (Position.y);
				return SharedManager.Instance.RoundDoubleToDigits(_YCoordinateShipRelative, 2);
			}
		}

		/// <summary>
		/// Hp is kept in hundredths of the HP stat. The setter stores the value, clamps it to
		/// 0..MaxHp and calls CharacterDie whenever the assigned value is 0 or less. The bar text
		/// divides by 100 with one decimal, so 1250 shows "12.5", and the fill is Hp/MaxHp; both
		/// update only while a battle exists.
		/// </summary>
		public override double Hp
		{
			get
			{
				return base.Hp;
			}
			set
			{
				base.Hp = value;

				if (value <= 0)
				{
					base.Hp = 0;
					CharacterDie();
				}
				if (value > MaxHp)
				{
					base.Hp = MaxHp;
				}
				if (SingletonManager<BattleManager>.Instance.currentBattle != null)
				{
					barText.text = string.Format("{0:##.0}", Hp / 100f);
					bar.GetComponent<Image>().fillAmount = (float)(Hp / MaxHp);
				}
			}
		}

		/// <summary>
		/// Scales the HP stat to the same hundredths unit as Hp, so an HP stat of 12 gives 1200.
		/// </summary>
		public override double MaxHp
		{
			get
			{
				return Character.currentStats.HP * 100;
			}
		}

		/// <summary>
		/// Assigning a character rebinds each part object to its part data, resets sprites and
		/// size, shows the level-up icon only when the character has a ship and no battle is
		/// running, and picks the super power icon by adding the ability type to a fixed sprite id.
		/// </summary>
		public Character Character
		{
			get
			{
				return _character;
			}
			set
			{
				_character = value;
				for (int i = 0; i < parts.Length; ++i)
				{
					parts[i].characterPart = _character.parts[i];
					parts[i].animTime = 0.5f;
				}
				ResetToDefault();

				if (Character.ship != null)
				{
					SetLevelUpIconState(SingletonManager<BattleManager>.Instance.currentBattle == null ? _character.CanLevelUp : false);
				}

				SharedManager.Instance.SetImageWithUnitySprite(
					superPowerIcon.GetComponent<Image>(),
					SingletonManager<SpriteManager>.Instance.GetSpriteById(2702 + (int)_character.CharacterDesign.SpecialAbilityType),
					true,
					Image.Type.Sliced,
					false
				);
			}
		}

		/// <summary>
		/// Ignored while dead or when the value is unchanged. Each status restarts every part's
		/// looping animation with a sprite set: Stand uses standard sprites, Action and Attack use
		/// action sprites, Move uses walk sprites; Action and Move also reset actionCounter, Attack
		/// does not.
		/// </summary>
		public CharacterStatus Status
		{
			get { return this.Character.characterStatus; }
			set {
				if (IsAlive)
				{
					if (this.Character.characterStatus != value)
					{
						this.Character.characterStatus = value;

						switch (value)
						{
						case CharacterStatus.Stand:
							StopAllPartAnimations();
							for (int i = 0; i < parts.Length; ++i)
							{
								parts[i].ShowStandard();
								parts[i].AnimatePartForever();
							}
							break;
						case CharacterStatus.Action:
							StopAllPartAnimations();
							actionCounter = 0;
							for (int i = 0; i < parts.Length; ++i)
							{
								parts[i].ShowAction();
								parts[i].AnimatePartForever();
							}
							break;
						case CharacterStatus.Move:
							StopAllPartAnimations();
							actionCounter = 0;
							for (int i = 0; i < parts.Length; ++i)
							{
								parts[i].ShowWalk();
								parts[i].AnimatePartForever();
							}
							break;
						case CharacterStatus.Attack:
							StopAllPartAnimations();
							for (int i = 0; i < parts.Length; ++i)
							{
								parts[i].ShowAction();
								parts[i].AnimatePartForever();
							}
							break;
						}
					}
				}

			}
		}

		/// <summary>
		/// Reading this property can move the character: when it is still on previousGrid but more
		/// than 0.0001 away from that grid's position it snaps there and returns true. RunActions
		/// uses that to spend one frame settling before switching to Action.
		/// </summary>
		public bool AdjustLastPosition
		{
			get
			{
				if (previousGrid == currentGrid)
				{
					Vector2Double previousPosition;
					Vector2Double currentPosition;
					previousPosition = previousGrid.Position;
					currentPosition = Position;
					if (Vector2.Distance(new Vector2((float)previousPosition.x, (float)previousPosition.y), new Vector2((float)currentPosition.x, (float)currentPosition.y)) > 0.0001f)
					{
						Position = new Vector2Double(previousPosition.x, previousPosition.y);
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Extra steps are granted only while the next grid lies to the left or right; vertical
		/// moves on a lift, arrival exactly on the grid and waiting for a lift without moving all
		/// return false.
		/// </summary>
		public bool ShouldBonusWalk
		{
			get
			{
				if (isWaitingLift && Status != CharacterStatus.Move)
					return false;
				
				if (path.Count != 0)
				{
					Grid nextGrid = path[0];
					double xDistance = nextGrid.Position.x;
					double yDistance = nextGrid.Position.y;
					if (xDistance > Position.x)
						return true;
					else if (xDistance < Position.x)
						return true;
					else if (yDistance > Position.y)
						return false;
					else if (yDistance < Position.y)
						return false;
				}
				return false;
			}
		}

		/// <summary>
		/// Reads the defending ship's ExposeValue whichever side this character is on; at -3 or
		/// lower its rooms cannot be targeted.
		/// </summary>
		public bool CanTarget
		{
			get
			{
				if (SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity.ExposeValue <= -3)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Raises a body taller than one grid by half the excess so its feet rest on the grid:
		/// Height 50 and grid width 25 give 12.5.
		/// </summary>
		public double GridPositionOffset
		{
			get
			{
				return (Height - Grid.GRID_WIDTH) / 2;
			}
		}

		/// <summary>
		/// Mathf.Max(1, 0) is 1, so this is 100 minus STA, never below 1: STA 30 gives 70 ticks and
		/// STA 120 gives 1.
		/// </summary>
		public int AdventureActionCooldownTime {
			get {
				return Mathf.Max(1, maxAdventureCooldownTime - (Character.currentStats.STA * Mathf.Max (1, 0)));
			}
		}

		/// <summary>
		/// Captures the bar color set on the prefab before any reset can overwrite it, and loads
		/// the level-up sign sprite.
		/// </summary>
		void Start()
		{
			SpriteManager spriteManager = SingletonManager<SpriteManager>.Instance;
			barColor = bar.GetComponent<Image>().color;
			SharedManager.Instance.SetImageWithUnitySprite(levelUpIcon.GetComponent<Image>(), spriteManager.GetSpriteByKey("characterLevelUpSign"), false, Image.Type.Simple, false);
		}

		/// <summary>
		/// On each enable, a character still merging starts its merge countdown; an available
		/// donated character outside battle starts its donation countdown and subscribes to the
		/// alliance-leave event so leaving ends the loan at once.
		/// </summary>
		void OnEnable()
		{
			if (Character != null)
			{
				if (Character.IsAvailable)
				{
					if (SingletonManager<BattleManager>.Instance.currentBattle == null && Character.IsDonated)
					{
						StartDonationTimer();
						SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate += ForceDonationExpire;
					}
				}
				else
				{
					StartMergeTimer();
				}
			}
		}

		/// <summary>
		/// Unsubscribes from the alliance-leave event, guarded because the manager instance may
		/// already be gone.
		/// </summary>
		void OnDestroy()
		{
			if (SingletonManager<AllianceManager>.Instance != null)
			{
				SingletonManager<AllianceManager>.Instance.leaveAllianceDelegate -= ForceDonationExpire;
			}
		}

		public void SetPartsColor(UnityEngine.Color color)
		{
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i].gameObject.GetComponent<Image>().color = color;
			}
		}

		/// <summary>
		/// Rarities without a case fall to the "common" preset.
		/// </summary>
		public void UpdateBarTextColorBasedOnRarity()
		{
			switch (Character.CharacterDesign.Rarity)
			{
			default:	
				barText.color = SharedManager.Instance.colorPresets["common"];
				break;
			case Rarity.Elite:	
				barText.color = SharedManager.Instance.colorPresets["elite"];
				break;
			case Rarity.Epic:	
				barText.color = SharedManager.Instance.colorPresets["epic"];
				break;
			case Rarity.Hero:	
				barText.color = SharedManager.Instance.colorPresets["hero"];
				break;
			case Rarity.Unique:	
				barText.color = SharedManager.Instance.colorPresets["unique"];
				break;
			case Rarity.Legendary:
				barText.color = SharedManager.Instance.colorPresets["legendary"];
				break;
			case Rarity.Special:
				barText.color = SharedManager.Instance.colorPresets["special"];
				break;
			}
		}

		/// <summary>
		/// In battle the bar is shown with HP text and fill, and the ground circle fills as the
		/// adventure cooldown runs down: cooldown 70 with timer 35 fills half. Outside battle the
		/// bar shows only for level sorting, with level text and XP toward the next level; other
		/// sorts put the stat value through localization as the bar text. The merge overlay follows
		/// availability either way.
		/// </summary>
		public void UpdateUI()
		{
			UpdateBarTextColorBasedOnRarity();
			if (inBattle)
			{
				SetBarState(true); 
				barText.text = string.Format ("{0:##.0}", Hp / 100f); 
				bar.GetComponent<Image>().fillAmount = (float)(Hp / MaxHp);
				groundCircle.GetComponent<Image>().fillAmount = (float)(AdventureActionCooldownTime - adventureActionCooldownTimer) / (float)AdventureActionCooldownTime;
			}
			else
			{
				SetBarState(sortType == SortType.LVL); 
				string stat = string.Empty;
				switch (sortType)
				{
				case SortType.LVL:
					barText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LV") + ":" + Character.Level;
					float xpRequired = SingletonManager<CharacterManager>.Instance.GetXPRequired(Character.Level + 1, Character.CharacterDesign.Rarity);
					bar.GetComponent<Image>().fillAmount = Character.Xp / xpRequired;
					break;
				case SortType.HP:
					stat = Character.currentStats.HP.ToString();
					break;
				case SortType.ATK:
					stat = Character.currentStats.ATK.ToString();
					break;
				case SortType.RPR:
					stat = Character.currentStats.RPR.ToString();
					break;
				case SortType.ABL:
					stat = Character.currentStats.ABL.ToString();
					break;
				case SortType.STA:
					stat = Character.currentStats.STA.ToString();
					break;
				case SortType.PLT:
					stat = Character.currentStats.PLT.ToString();
					break;
				case SortType.SHL:
					stat = Character.currentStats.SHL.ToString();
					break;
				case SortType.ENG:
					stat = Character.currentStats.ENG.ToString();
					break;
				case SortType.WPN:
					stat = Character.currentStats.WPN.ToString();
					break;
				}
				if (stat != string.Empty)
				{
					barText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText(stat);
				}
			}
			if (!Character.IsAvailable)
				SetMergeState(true);
			else
				SetMergeState(false);
		}

		public override void PassiveStatusCheck()
		{
		}

		/// <summary>
		/// Once a player target has set manualTargeting, automatic room selection stops for this
		/// character.
		/// </summary>
		public override void AICheck()
		{
			if (!manualTargeting)
				TargetEventChoose();
		}

		/// <summary>
		/// SetTarget on a room is obeyed only for stealth rooms, rooms on its own side or when the
		/// enemy ship can be targeted, and then latches manual targeting. UseSpecialPower only
		/// records its frame so CheckUsePower can cast at that frame in a replay.
		/// </summary>
		public override void RunCommand(Command command)
		{
			BattleCommandType type = command.CommandType;
			switch (type)
			{
			case BattleCommandType.SetTarget:
				GameEntityType gameEntityType;
				gameEntityType = command.target.gameEntityType;
				switch (gameEntityType)
				{
				case GameEntityType.Room:
					RoomEntity roomEntity = command.target as RoomEntity;
					if (roomEntity.room.RoomType == RoomType.Stealth || CanTarget || roomEntity.OwnerId == OwnerId)
					{
						GoToRoom(command.target as RoomEntity);
						manualTargeting = true;
					}
					break;
				}
				break;
			case BattleCommandType.UseSpecialPower:
				usePowerFrame = command.Frame;
				break;
			}
		}

		/// <summary>
		/// Returns true only when alive and the cooldown has reached zero; otherwise it ticks the
		/// timer down by one and redraws the ground circle.
		/// </summary>
		public override bool AdventureCheck()
		{
			if (IsAlive)
			{
				if (adventureActionCooldownTimer > 0)
				{
					--adventureActionCooldownTimer;
					UpdateUI ();
				}
				else
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// An empty path puts the character into Action before commands run. Commands are iterated
		/// from a copy so running one may change the list. Dead characters hide body and head each
		/// frame.
		/// </summary>
		public override void RunNextFrame()
		{
			if (IsAlive)
			{
				if (path.Count == 0)
					Status = CharacterStatus.Action;

				foreach (Command command in commands.ToArray())
				{
					if (command.Frame == SingletonManager<BattleManager>.Instance.currentFrame)
					{
						RunCommand(command);
					}
				}
				AICheck();
				RunActions();
			}
			else
			{
				parts[1].SetState(false);
				parts[0].SetState(false);
			}
		}

		/// <summary>
		/// Nothing happens while paused. The first step is always taken and up to WalkingSpeed - 1
		/// more only on horizontal stretches. If x changed and stamina remains, one stamina buys
		/// RunSpeed - WalkingSpeed further steps: WalkingSpeed 2 and RunSpeed 3 give up to three
		/// steps in a frame.
		/// </summary>
		public override void RunActions()
		{
			if (pauseCount == 0)
			{
				double initialXPos = Position.x;
				if (!isWaitingLift)
				{
					if (path.Count != 0)
					{
						for (int walkCount = 0; walkCount < Character.CharacterDesign.WalkingSpeed; ++walkCount)
						{
							if (walkCount == 0 || ShouldBonusWalk)
								Walk();
						}
					}
					else if (!AdjustLastPosition)
					{
						Status = CharacterStatus.Action;
					}
				}
				if (System.Math.Abs(initialXPos - Position.x) > 0.0001 && Character.Stamina > 0)
				{
					Character.Stamina -= 1;
					for (int walkCount = 0; walkCount < Character.CharacterDesign.RunSpeed - Character.CharacterDesign.WalkingSpeed; ++walkCount)
					{
						if (ShouldBonusWalk)
							Walk();
					}
				}
				// Power checks run every frame, even while walking, because CheckUsePower handles
				// the teleport ability outside the target room.
				CheckSuperPowerEnable();
				CheckUsePower();
				

				// After 40 frames of Action on the target grid the ship carries out this
				// character's room action, then the count starts over.
				if (Status == CharacterStatus.Action && currentGrid == targetGrid)
				{
					++actionCounter;
					if (actionCounter == 40)
					{
						currentShip.CharacterDoAction(this);
						actionCounter = 0;
					}
				}

			}
		}

		/// <summary>
		/// Skipped in replays; pulses the character white while the power can be cast and has not
		/// yet been used.
		/// </summary>
		public void CheckSuperPowerEnable()
		{
			if (!SingletonManager<BattleManager>.Instance.currentBattle.isReplay)
			{
				if (SingletonManager<BattleManager>.Instance.CanCharacterCastSuperPower(this) && usePowerFrame == 0 && IsAlive)
				{
					TintToWhite (true);
				}
				else
				{
					TintToWhite (false);
				}
			}
		}

		/// <summary>
		/// Entries are tried in list order, so earlier entries take priority; the first whose
		/// condition returns ids and whose action succeeds ends the search.
		/// </summary>
		public void TargetEventChoose()
		{
			for (int j = 0; j < Character.targetActionList.Count; j++)
			{
				List<int> conditionReturn = SingletonManager<BattleManager>.Instance.IsConditionSatisfied((ConditionType)Character.targetActionList[j]["CONDITION_DEFINE_STRING"], this);

				if (conditionReturn.Count > 0)
				{
					ActionType actionType = (ActionType)Character.targetActionList[j]["ACTION_DEFINE_STRING"];

					if (TargetEvent(actionType, conditionReturn))
						break;
				}
			}
		}
		/// <summary>
		/// Builds candidate rooms three ways: for "TargetConditionRoom" from the condition's room
		/// ids, with the shared actionType's category set by the owner of each room in turn so the
		/// last room decides; "TargetCurrentTarget" keeps the current target and returns true; any
		/// other key asks BattleManager. It then narrows the candidates and moves toward one,
		/// returning true when a target was kept or chosen.
		/// </summary>
		public bool TargetEvent(ActionType actionType, List<int> conditionReturn)
		{
            List<RoomEntity> returnRoomEnitty;
            if (actionType.ActionTypeKey == "TargetConditionRoom")
            {
                List<RoomEntity> returnConditionRoomEntity = new List<RoomEntity>();
                foreach (int roomId in conditionReturn.ToArray())
                {
                    RoomEntity re = SingletonManager<BattleManager>.Instance.FindRoomEntityByRoomId(roomId);
                    returnConditionRoomEntity.Add(re);

                    if (re.OwnerId == this.OwnerId)
                    {
                        actionType.ConditionTypeCategory = ConditionTypeCategory.AlliedShip;
                    }
                    else
                    {
                        actionType.ConditionTypeCategory = ConditionTypeCategory.EnemyShip;
                    }
                }
                returnRoomEnitty = returnConditionRoomEntity;
            }
            else if (actionType.ActionTypeKey == "TargetCurrentTarget")
            {
                return true;
            }
            else
            {
                returnRoomEnitty = SingletonManager<BattleManager>.Instance.CharacterHasTargetAction(this, actionType, true);
            }

			//----------------------do not target rooms that is destroyed
			List<RoomEntity> validReturnRoomEntity = new List<RoomEntity>();
			// Enemy rooms at 0 Hp are dropped, while own rooms stay at any Hp.
			foreach (RoomEntity roomEntity in returnRoomEnitty.ToArray())
			{
				if (roomEntity.Hp > 0 || roomEntity.OwnerId == OwnerId)
				{
					validReturnRoomEntity.Add(roomEntity);
				}
			}
			returnRoomEnitty = validReturnRoomEntity;

			//----------------------targetNearest or default or do nothing
			if (returnRoomEnitty.Count > 0)
			{
				// If the current target is still a candidate it is kept and nothing else is
				// searched.
				bool containsOldRoom = false;
				foreach(RoomEntity roomEntity in returnRoomEnitty.ToArray())
				{
					if (roomEntity.room.RoomId == TargetRoom.room.RoomId)
					{
						containsOldRoom = true;
						return true;
					}
				}

				if (containsOldRoom == false)
				{
					List<RoomEntity> filteredReturnRoomEntity = new List<RoomEntity>();
					// Rooms with no free slot for this character (-1) are removed before choosing.
					foreach (RoomEntity roomEntity in returnRoomEnitty.ToArray())
					{
						int positionInRoom = roomEntity.GetCharacterPositionFromRoom(this);
						if (positionInRoom != -1)
							filteredReturnRoomEntity.Add(roomEntity);
					}
					returnRoomEnitty = filteredReturnRoomEntity.ToList();
					// The random index is seeded from the current battle frame so that the same
					// choice can be reproduced for the same frame.
					int randomNum = returnRoomEnitty.Count > 0 ? SingletonManager<BattleManager>.Instance.GetRandomNumber (SingletonManager<BattleManager>.Instance.currentFrame, returnRoomEnitty.Count) : 0;
					RoomEntity defaultTargetRoom = null;
					int shortestPath = 99999999;
					
					// Aboard another ship, enemy rooms are ranked by path length from where the
					// character stands; otherwise the route home is measured from the home ship's
					// teleport point. Any room whose route is empty goes into noPathRoom.
					if (IsOnAnotherShip)
					{
						if (actionType.ConditionTypeCategory == ConditionTypeCategory.EnemyShip)
						{
							foreach (RoomEntity re in returnRoomEnitty.ToArray())
							{
								List<Grid> path;
								if (noPathRoom.Contains(re))
									continue;
								path = currentShip.FindingPathFromStart(currentGrid, re.GetGridByPositionNum(re.GetCharacterPositionFromRoom(this)));
								if (path.Count < shortestPath)
								{
									if (path.Count > 0)
									{
										shortestPath = path.Count;
										defaultTargetRoom = re;
									}
									else
									{
										noPathRoom.Add(re);
									}
								}
							}
						}
						else
						{
							Grid tpoint = shipEntity.TeleportPoint;
							foreach (RoomEntity re in returnRoomEnitty.ToArray())
							{
								List<Grid> path;
								if (noPathRoom.Contains(re))
									continue;
								path = shipEntity.FindingPathFromStart(tpoint, re.GetGridByPositionNum(re.GetCharacterPositionFromRoom(this)));
								if (path.Count < shortestPath)
								{
									if (path.Count > 0)
									{
										shortestPath = path.Count;
										defaultTargetRoom = re;
									}
									else
									{
										noPathRoom.Add(re);
									}
								}
							}
							
						}
					}
					else
					{
						// On the home ship an enemy room is reachable only through the teleport
						// point, so a random candidate is picked only if a route to that point
						// exists.
						if (actionType.ConditionTypeCategory == ConditionTypeCategory.EnemyShip)
						{
							if (returnRoomEnitty.Count > 0)
							{
								if (teleportPath.Count == 0)
								{
									Grid tpoint = shipEntity.TeleportPoint;
									teleportPath = tpoint != null ? currentShip.FindingPathFromStart(currentGrid, tpoint) : null;
									if (teleportPath == null)
										teleportPath = new List<Grid>();
								}

								if (teleportPath.Count > 0)
								{
									defaultTargetRoom = returnRoomEnitty[randomNum];
								}
							}
						}
						else if (actionType.ConditionTypeCategory == ConditionTypeCategory.AlliedShip)
						{
							// For allied rooms on the home ship the one with the shortest route
							// from the current grid wins.
							foreach (RoomEntity re in returnRoomEnitty.ToArray())
							{
								int positionInRoom = re.GetCharacterPositionFromRoom(this);
								List<Grid> path;
								if (noPathRoom.Contains(re))
									continue;
								path = currentShip.FindingPathFromStart(currentGrid, re.GetGridByPositionNum(positionInRoom));
								if (path.Count < shortestPath)
								{
									if (path.Count > 0)
									{
										shortestPath = path.Count;
										defaultTargetRoom = re;
									}
									else
									{
										noPathRoom.Add(re);
									}
								}
							}
						}
					}
					
					if (defaultTargetRoom != null)
					{
                        // When the chosen room is an enemy room and the enemy cannot be targeted,
                        // the first stealth room on the enemy ship becomes the target instead;
                        // only TargetRoom is set, no path is built.
                        if (OwnerId != defaultTargetRoom.OwnerId && !CanTarget) //if another ship can't be targeted, search stealth room
                        {
                            ShipEntity enemyShip = SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity;
                            if (enemyShip.OwnerId == OwnerId)
                            {
                                enemyShip = SingletonManager<BattleManager>.Instance.gameManager.attackingShipEntity;
                            }

                            foreach (RoomEntity otherRoomEntity in enemyShip.roomEntities.ToArray())
                            {
                                if (otherRoomEntity.room != null)
                                {
                                    if (otherRoomEntity.room.RoomType == RoomType.Stealth)
                                    {
                                        TargetRoom = otherRoomEntity;
                                        return true;
                                    }
                                }
                            }
                        }

						GoToRoom(defaultTargetRoom);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Resistance cuts damage by percent, with the 100 constant as the base: damage 500 with
		/// RST 20 gives 400 Hp units.
		/// </summary>
		public void TakeFireDamage(int damage)
		{
			int statReducedDamage = (damage * (maxAdventureCooldownTime - (int)Character.currentStats.RST)) / maxAdventureCooldownTime;
			Debug.LogWarning(name + " takes fire damage: " + statReducedDamage);
			Hp -= statReducedDamage;
			UpdateUI();
		}

		/// <summary>
		/// Places the transform at Position raised by GridPositionOffset, with z reset to 0.
		/// </summary>
		public void SetCharacterGridPosition()
		{
			transform.localPosition = new Vector3((float)(Position.x), (float)(Position.y + GridPositionOffset), 0);
		}

		/// <summary>
		/// Moves one step toward path[0]: horizontal moves set facing and Move status, vertical
		/// moves set Stand. When within one step horizontally the step length becomes the ship's
		/// vertical speed, otherwise 1. Step lengths are rounded to four digits and positions to
		/// two, keeping coordinates on a 0.01 grid. A pending turn snaps to path[0] and pops it
		/// instead of moving.
		/// </summary>
		public void Walk()
		{
			Grid nextGrid = path[0];
			double xDistance = nextGrid.Position.x;
			double yDistance = nextGrid.Position.y;
			int xVelocity = 0;
			int yVelocity = 0;
			if (xDistance != Position.x)
			{
				xVelocity = (xDistance < Position.x) ? -1 : 1;
				SwitchFacing((float)xVelocity);
				Status = CharacterStatus.Move;
			}
			if (yDistance != Position.y)
			{
				if (System.Math.Abs(yDistance - Position.y) > 0.0001)
				{
					yVelocity = (yDistance < Position.y) ? -1 : 1;
					Status = CharacterStatus.Stand;
				}
			}

			if (System.Math.Abs(xDistance - Position.x) < System.Math.Round(speed*10000)/10000)
			{
				speed = currentShip.GetYSpeedOfCharacterEntity(this);
			}
			else
			{
				speed = 1;
			}

			double distanceMoved = System.Math.Round(speed*10000)/10000;
			Vector2 velocity = new Vector2(xVelocity, yVelocity);

			if (!isTurning)
				Position = new Vector2Double(Position.x + SharedManager.Instance.RoundDoubleToDigits(velocity.x * distanceMoved, 2), Position.y + SharedManager.Instance.RoundDoubleToDigits(velocity.y * distanceMoved, 2));
			else
			{
				var temp = path[0];
				Position = new Vector2Double(temp.Position);
				previousGrid = path[0];
				path.RemoveAt(0);
				isTurning = false;
			}

			// Crossing into a new grid updates currentGrid and lets the ship reassign the current
			// room.
			Grid nextGridInPath = currentShip.ConvertPositionToGrid(Position.x, Position.y);
			if (nextGridInPath != currentGrid)
			{
				currentGrid = nextGridInPath;
				currentShip.SetCharacterCurrentRoom(this);
			}

			nextGrid = path[0];
			xDistance = nextGrid.Position.x;
			yDistance = nextGrid.Position.y;

			double distance = Vector2.Distance(new Vector2((float)Position.x, (float)Position.y), new Vector2((float)xDistance, (float)yDistance));
			int distanceInt = (int)System.Math.Round(distance * 100);
			double distanceFinal = (double)distanceInt / (double)100;

			// On arrival within one step the grid is popped unless a turn is pending; a lift
			// occupied at the next grid makes the character wait, and an ended path on the wrong
			// ship hands the character to the ship for teleporting.
			if (distanceFinal < distanceMoved)
			{
				CheckIsTurning();

				if (!isTurning)
				{
					previousGrid = path[0];
					path.RemoveAt(0);
				}

				if (path.Count != 0)
				{
					int characterInLift = currentShip.CharacterGettingIntoLiftAtNextGrid(this, path[0]);
					if (characterInLift != 0)
					{
						isWaitingLift = true;
						Status = CharacterStatus.Stand;
					}
				}
				else if (IsOnAnotherShip != isTargetingAnotherShip)
				{
					Status = CharacterStatus.Stand;
					currentShip.TeleportCharacter(this);
				}
			}

			// Corridors switch the body to its worming look; any other room or no room restores
			// it.
			if (CurrentRoom != null && CurrentRoom.room.RoomDesign.RoomType == RoomType.Corridor)
			{
				IsWorming = true;
			}
			else
			{
				IsWorming = false;
			}
		}

		/// <summary>
		/// For two next grids in one column, a character not within 0.001 of that column's x must
		/// turn first; likewise for a row and y. Grids differing in both axes, or fewer than two
		/// grids, clear the flag, while an aligned character leaves it as it was.
		/// </summary>
		public void CheckIsTurning()
		{
			if (path.Count > 1)
			{
				Grid grid1 = path [0];
				Grid grid2 = path [1];
				if (grid1.Position.x == grid2.Position.x) {
					if (System.Math.Abs (Position.x - grid2.Position.x) > 0.001) {
						isTurning = true;
					}
				} else if (grid1.Position.y == grid2.Position.y) {
					if (System.Math.Abs (Position.y - grid2.Position.y) > 0.001) {
						isTurning = true;
					}
				} else {
					isTurning = false;
				}
			} else {
				isTurning = false;
			}
		}

		/// <summary>
		/// Only records the request; CheckUsePower casts it on a later frame once the character
		/// qualifies.
		/// </summary>
		public void SuperPowerPressed()
		{
			if (touchAble && usePowerFrame == 0)
			{
				isManualUsePower = true;
			}
		}

		/// <summary>
		/// Requires level 10 or more and an active ability design. On success a manual cast latches
		/// manual targeting, the frame is stored, a command is added for replays when not
		/// replaying, the icon is hidden, and effects and sound play unless frames are being
		/// skipped. A failed cast clears the manual request.
		/// </summary>
		public void CastSuperPower()
		{
			if (Character.Level >= 10 && Character.CharacterDesign.IsAbilityActive)
			{
				if (SingletonManager<BattleManager>.Instance.CharacterCastSuperPower(this))
				{
					Debug.LogWarning(name + " used superpower!");

					if (isManualUsePower)
						manualTargeting = true;
					
					usePowerFrame = SingletonManager<BattleManager>.Instance.currentFrame;
					if (!SingletonManager<BattleManager>.Instance.currentBattle.isReplay)
						SingletonManager<BattleManager>.Instance.AddCommand (this, TargetRoom, BattleCommandType.UseSpecialPower, 0, true);
					superPowerIcon.SetActive(false);
					if (!SingletonManager<BattleManager>.Instance.frameSkipping)
					{
						Animation anim;
						GameObject animObject;
						Rect characterRect;

						anim = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("SuperPower_Efx");
						animObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(
							anim,
							"AnimationObject",
							gameObject.transform.position,
							gameObject.transform,
							false,
							true,
							null
						);

						characterRect = gameObject.GetComponent<RectTransform>().rect;
						animObject.transform.localPosition = new Vector3(characterRect.width / 2, characterRect.height / 2, 0);

						SingletonManager<SoundManager>.Instance.PlaySound("LimitBreak.wav", gameObject.transform.position);
					}
				}
				else
				{
					if (isManualUsePower)
						isManualUsePower = false;
				}
			}
		}

		/// <summary>
		/// Acts only in the target room, or anywhere for the teleport ability. In a replay the
		/// power fires on its recorded frame; live, AI conditions are tried unless the player has
		/// taken control, then any manual request.
		/// </summary>
		public void CheckUsePower()
		{
			if (CurrentRoom.room.RoomId == TargetRoom.room.RoomId || Character.CharacterDesign.SpecialAbilityType == SpecialAbilityType.Teleport)
			{
				if (SingletonManager<BattleManager>.Instance.currentBattle.isReplay)
				{
					if (usePowerFrame > 0 && SingletonManager<BattleManager>.Instance.currentFrame == usePowerFrame)
					{
						CastSuperPower();
					}
				}
				if (usePowerFrame == 0)
				{
					if (Character.usePowerAIConditions.Count > 0 && !manualTargeting)
						SuperPowerAI();
					
					if (isManualUsePower)
					{
						CastSuperPower();
					}
				}
			}
		}

		/// <summary>
		/// The first satisfied condition casts the power and ends the loop.
		/// </summary>
		public void SuperPowerAI()
		{
			foreach (ConditionType conditionType in Character.usePowerAIConditions.ToArray())
			{
				List<int> conditionReturn = SingletonManager<BattleManager>.Instance.IsConditionSatisfied(conditionType, this);

				if (conditionReturn.Count > 0)
				{
					CastSuperPower();
					break;
				}
			}
		}

		public override void SetStunAnimation(bool state)
		{
		}

		/// <summary>
		/// Clearing the wait lets RunActions walk the path again on the next frame.
		/// </summary>
		public void LiftArrived()
		{
			Debug.LogWarning ("Lift Arrived");
			isWaitingLift = false;
		}
			
		/// <summary>
		/// While the intended ship differs from the current one the route leads to the teleport
		/// room instead of the given grid. A first grid that lies behind the character is dropped.
		/// </summary>
		public List<Grid> FindPathToGrid(Grid targetGrid)
		{
			List<Grid> path;
			if (isTargetingAnotherShip != IsOnAnotherShip)
			{
				path = currentShip.FindPathToTeleportRoomForCharacter(this);
			}
			else
			{
				path = currentShip.FindingPathFromStart(currentGrid, targetGrid);
			}
			
			// remove the first element since it will just involve backtracking
			if (CheckIfNeedToDropFirstGrid(path))
				path.RemoveAt(0);
			
			return path;
		}

		/// <summary>
		/// Any room order resets controlMode, and ordering the room already targeted changes
		/// nothing.
		/// </summary>
		public void GoToRoom(RoomEntity roomEntity)
		{
			controlMode = CharacterControlMode.None;
			if (roomEntity.room.RoomId != TargetRoom.room.RoomId)
			{
				Grid targetGrid = currentShip.GetGridForRoomEntry(roomEntity, this);
				GoToPoint(targetGrid, roomEntity);
			}
		}

		/// <summary>
		/// Does nothing when the grid is already the target; GoToPoint replaces the path built here
		/// with its own.
		/// </summary>
		public void GoToGrid(Grid grid)
		{
			if (targetGrid != grid)
			{
				path = currentShip.FindingPathFromStart(currentGrid, grid);
				GoToPoint(grid);
			}
		}

		/// <summary>
		/// Builds a path to the grid and adopts it; with no route it calls GoToRoom with the ship's
		/// room of the current target id and returns. Staying on the same ship releases any
		/// teleport room claim. An off-centre character with an empty path gets its own grid added
		/// so it walks back to the centre.
		/// </summary>
		public void GoToPoint(Grid grid, RoomEntity roomEntity = null)
		{
			if (grid != null)
			{
                List<Grid> pathToTarget = FindPathToGrid(grid);

                if (pathToTarget == null || pathToTarget.Count == 0)
                {
                    if (TargetRoom != null)
                    {
                        GoToRoom(currentShip.GetRoomEntityOnShipByID(TargetRoom.room.RoomId));
                        return;
                    }
                }

                if (!isTargetingAnotherShip)
                {
                    currentShip.CharacterReleaseTeleportRoom(this);
                }

                path = pathToTarget;
				if (currentGrid.Position.x != Position.x || currentGrid.Position.y != Position.y)
				{
					if (path.Count == 0)
						path.Add(currentGrid);
				}
				if (path != null)
				{
					if (path.Count != 0)
					{
						targetGrid = grid;
						if (roomEntity != null)
						{
							// The ship is told about the room change before TargetRoom is set.
							currentShip.CharacterChangeTargetRoom(roomEntity, this);
							// force move char to new target room so that lift may be summoned
							TargetRoom = roomEntity;
						}
					}
				}
			}
			if (CheckIfNeedToDropFirstGrid())
				path.RemoveAt(0);
			
			if (path.Count != 0)
			{
				// CharacterGettingIntoLiftAtNextGrid returns 0 for no one, -1 or another
				// character's id otherwise. -1 means wait; another id makes the character step
				// back onto its own grid and release the lift. When no one is found the character
				// leaves the queue, and frees the lift unless it stands on a lift grid.
				int characterInLift = currentShip.CharacterGettingIntoLiftAtNextGrid(this, path[0]);
				if (characterInLift != 0)
				{
					if (characterInLift != Character.CharacterId)
					{
						if (characterInLift == -1)
						{
							isWaitingLift = true;
						}
						if (!isWaitingLift && characterInLift != 0)
						{
							path.Insert(0, currentGrid);
							currentShip.CharacterReleaseLift(this);
						}
					}
				}
				else
				{
					Debug.LogWarning ("Character Attempt To leave queue");
					if (roomEntity == null)
						isWaitingLift = false;
					if (currentShip.GridBelongsToLift(currentGrid) == 0)
					{
						isWaitingLift = false;
						currentShip.CharacterReleaseLift(this);
					}
				}
			}
			// Settles arrival at the new path's first grid without moving.
			StepNone ();		
		}

		public bool CheckIfNeedToDropFirstGrid()
		{
			return CheckIfNeedToDropFirstGrid(path);
		}

		/// <summary>
		/// The first grid is behind when the character is already at least as close to the second
		/// grid as the first grid is: first (0,0), second (25,0), character (10,0) gives 15 ≤ 25,
		/// so it is dropped.
		/// </summary>
		private bool CheckIfNeedToDropFirstGrid(List<Grid> gridPath)
		{
			if (gridPath.Count < 2)
				return false;
			
			Grid firstGrid = gridPath[0];
			Grid secondGrid = gridPath[1];
			Vector2 distanceGridFromTarget0 = new Vector2((float)firstGrid.Position.x, (float)firstGrid.Position.y);
			Vector2 distanceGridFromTarget1 = new Vector2((float)secondGrid.Position.x, (float)secondGrid.Position.y);

			if (Vector2.Distance(new Vector2((float)Position.x, (float)Position.y), distanceGridFromTarget1) <= Vector2.Distance(distanceGridFromTarget0, distanceGridFromTarget1))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Mirrors the end of Walk without moving: refreshes grid and room, and if path[0] is
		/// within one step pops it, checks the lift at the next grid, or teleports when the path
		/// ends on the wrong ship.
		/// </summary>
		public void StepNone()
		{
			if (path.Count != 0)
			{
				isTurning = false;
				Grid grid = currentShip.ConvertPositionToGrid(Position.x, Position.y);
				if (grid != currentGrid)
				{
					currentGrid = grid;
					currentShip.SetCharacterCurrentRoom(this);
				}

				Grid gridNext = path[0];
				Vector2 distanceGrid = new Vector2((float)gridNext.Position.x, (float)gridNext.Position.y);

				if (Vector2.Distance(new Vector2((float)Position.x, (float)Position.y), distanceGrid) < System.Math.Round(speed*10000)/10000)
				{
					CheckIsTurning();

					if (!isTurning)
					{
						previousGrid = path[0];
						path.RemoveAt(0);
					}

					if (path.Count != 0)
					{
						int characterInLift = currentShip.CharacterGettingIntoLiftAtNextGrid(this, path[0]);
						if (characterInLift != 0)
						{
							if (characterInLift != Character.CharacterId)
							{
								isWaitingLift = true;
								Status = CharacterStatus.Stand;
							}
						}
					}
					else if (IsOnAnotherShip != isTargetingAnotherShip)
					{
						Status = CharacterStatus.Stand;
						currentShip.TeleportCharacter(this);
					}
				}
			}

		}

		public override void StopWorking()
		{
		}

		public override void KeepWorking()
		{
		}

		/// <summary>
		/// Sets up the idle pose outside battle: parts reset, head looping and active, legs looping
		/// but inactive, then a training pose if the character trains or wandering otherwise.
		/// </summary>
		public void InitializeAnimation()
		{
			StopAllPartAnimations();
			StopWander();
			ResetToDefault();

			parts[0].active = true;
			parts[0].AnimatePartForever();

			parts[2].active = false;
			parts[2].AnimatePartForever();
			
			if (Character.TrainingDesignId != 0)
			{
				PlayTrainingAnimation();
			}
			else
			{
				BeginWander();
			}
		}

		/// <summary>
		/// Queues leg scale tweens of 0.3 s each: four large and small pairs, back to normal, then
		/// a return to the idle setup. scaleX keeps the legs' facing sign during the bounce.
		/// </summary>
		public void PlayBounceAnimation()
		{
			StopAllPartAnimations();
			StopWander();

			float scaleX = !flipped ? 1 : -1;
			Queue<Action> actionQueue = new Queue<Action>();

			System.Action bigLegs = () =>
			{
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].gameObject, new Vector3(1.25f * scaleX, 1.25f, 1), 0.3f, "easeInOutCirc");
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].border, new Vector3(1.25f * scaleX, 1.25f, 1), 0.3f, "easeInOutCirc");
			};
			System.Action smallLegs = () =>
			{
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].gameObject, new Vector3(0.8f * scaleX, 0.8f, 1), 0.3f, "easeInOutCirc");
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].border, new Vector3(0.8f * scaleX, 0.8f, 1), 0.3f, "easeInOutCirc");
			};
			System.Action normalLegs = () =>
			{
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].gameObject, new Vector3(1f * scaleX, 1, 1), 0.3f, "easeInOutCirc");
				SharedManager.Instance.ScaleToAction(actionQueue, parts[2].border, new Vector3(1f * scaleX, 1, 1), 0.3f, "easeInOutCirc");
			};
			System.Action endAnimation = () =>
			{
				EndBounceAnimation();
			};

			SharedManager.Instance.CompileAndRunActions(actionQueue, bigLegs, smallLegs, bigLegs, smallLegs, bigLegs, smallLegs, bigLegs, smallLegs, normalLegs, endAnimation);
		}

		public void EndBounceAnimation()
		{
			InitializeAnimation();
		}

		/// <summary>
		/// Restores standard sprites and borders, hides the ground circle, marks every part
		/// inactive and resizes the container to fit.
		/// </summary>
		public void ResetToDefault()
		{
			SetBarColor(barColor);
			groundCircle.SetActive(false);
			for (int i = 0; i < parts.Length; ++i)
			{
				SharedManager.Instance.SetImageWithUnitySprite(parts[i].GetComponent<Image>(), parts[i].characterPart.StandardSprite, true, Image.Type.Simple, false);
				SharedManager.Instance.SetImageWithUnitySprite(parts[i].border.GetComponent<Image>(), parts[i].characterPart.StandardBorderSprite, true, Image.Type.Simple, false);
				parts[i].active = false;
			}
			ResizeGameObject();
		}

		/// <summary>
		/// Parts are stacked vertically, so the container takes the widest part's width and the sum
		/// of all heights.
		/// </summary>
		public void ResizeGameObject()
		{
			float width = 0f;
			float height = 0f;
			for (int i = 0; i < parts.Length; ++i)
			{
				if (parts[i].gameObject.GetComponent<RectTransform>().rect.width > width)
					width = parts[i].gameObject.GetComponent<RectTransform>().rect.width;
				height += parts[i].gameObject.GetComponent<RectTransform>().rect.height;
			}
			container.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
		}

		/// <summary>
		/// Characters still merging stay in place.
		/// </summary>
		public void BeginWander()
		{
			if (Character.IsAvailable)
				StartCoroutine(BeginWanderCoroutine());
		}

		/// <summary>
		/// Stops the current move tween; the wander loop exits at its next check of wander.
		/// </summary>
		public void StopWander()
		{
			iTween.Stop(gameObject);
			wander = false;
		}

		/// <summary>
		/// Walk speed is ten times WalkingSpeed after rounding to four digits: WalkingSpeed 2 moves
		/// 20 units per second. Each cycle picks a spot on the side given by flipped, turns the
		/// other way, tweens there, then waits the travel time plus a random pause. Without a room
		/// no move starts and the previous time is reused.
		/// </summary>
		public IEnumerator BeginWanderCoroutine()
		{
			wander = true;

			float speed = (float)(System.Math.Round(Character.CharacterDesign.WalkingSpeed * 100000) / 10000);
			SwitchFacing(flipped);

			float time = 0;
			while (wander)
			{
				if (CurrentRoom != null)
				{
					GameObject room = CurrentRoom.gameObject;
					Rect roomRect = room.GetComponent<RectTransform>().rect;
					
					parts[2].active = true;
					float newPos = 0;
					if (flipped)
					{
						newPos = room.transform.localPosition.x + SharedManager.Instance.GetRectPositionX(UnityEngine.Random.Range(50, (float)wanderMaxX) - 50, roomRect) - GetComponent<RectTransform>().rect.center.x;
					}
					else
					{
						newPos = room.transform.localPosition.x + SharedManager.Instance.GetRectPositionX(UnityEngine.Random.Range((float)wanderMinX, 50) - 50, roomRect) - GetComponent<RectTransform>().rect.center.x;
					}
					SwitchFacing(!flipped);
					time = Mathf.Abs(transform.localPosition.x - newPos) / speed;
					iTween.MoveTo(gameObject, iTween.Hash("x", newPos, "time", time, "islocal", true, "easetype", "linear", "oncomplete", "SetLegsToIdle", "oncompletetarget", gameObject));
				}

				yield return new WaitForSeconds(time + UnityEngine.Random.Range(wanderPeriodMin, wanderPeriodMax));
			}
		}

		/// <summary>
		/// True faces left by giving the legs a negative x scale; only the leg part and its border
		/// are flipped.
		/// </summary>
		public void SwitchFacing(bool facingLeft)
		{
			flipped = facingLeft;
			float newScale = !facingLeft ? 1 : -1;
			SwitchFacing(newScale);
		}

		/// <summary>
		/// Keeps each scale's magnitude and applies only the sign of the argument.
		/// </summary>
		public void SwitchFacing(float scale)
		{
			parts[2].gameObject.transform.localScale = new Vector3(Mathf.Abs(parts[2].gameObject.transform.localScale.x) * scale, parts[2].gameObject.transform.localScale.y, 1);
			parts[2].border.transform.localScale = new Vector3(Mathf.Abs(parts[2].border.transform.localScale.x) * scale, parts[2].border.transform.localScale.y, 1);
		}

		public void SetLegsToIdle()
		{
			parts[2].active = false;
		}

		public void StopAllPartAnimations()
		{
			foreach (CharacterPartObject part in parts.ToArray())
			{
				part.StopAnimation();
			}
		}

		/// <summary>
		/// True gives white part borders, false black ones.
		/// </summary>
		public void SetBorderState(bool state)
		{
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i].border.GetComponent<Image>().color = !state ? new UnityEngine.Color(0, 0, 0) : new UnityEngine.Color(1, 1, 1);
			}
		}

		/// <summary>
		/// Changes only alpha, leaving the objects active and their hue intact.
		/// </summary>
		public void SetBarState(bool state)
		{
			if (state)
			{
				Color c;
				c = bar.GetComponent<Image>().color;
				c.a = 1;
				bar.GetComponent<Image>().color = c;
				c = barFrame.GetComponent<Image>().color;
				c.a = 1;
				barFrame.GetComponent<Image>().color = c;
			}
			else
			{
				Color c;
				c = bar.GetComponent<Image>().color;
				c.a = 0;
				bar.GetComponent<Image>().color = c;
				c = barFrame.GetComponent<Image>().color;
				c.a = 0;
				barFrame.GetComponent<Image>().color = c;
			}
		}

		public void WieldLaserGun()
		{
			parts[1].WieldItem("laserGun");
		}

		public void WieldPowerDrill()
		{
			parts[1].WieldItem("powerDrill");
		}

		public void WieldExtinguisher()
		{
			parts[1].WieldItem("extinguisher");
		}

		/// <summary>
		/// Keeps the bar's current alpha so recoloring does not show or hide it.
		/// </summary>
		public void SetBarColor(Color color)
		{
			color.a = bar.GetComponent<Image>().color.a;
			bar.GetComponent<Image>().color = color;
		}

		public void FadeBlackToWhite(float borderFadeTime, float partFadeTime)
		{
			StartCoroutine(FadeBlackToWhiteCoroutine(borderFadeTime, partFadeTime));
		}

		/// <summary>
		/// Hides parts and sub parts instantly, shows borders black, then raises them evenly to
		/// white over borderFadeTime seconds: with 2 s each second adds 0.5. Finally borders return
		/// to black and the parts fade in over partFadeTime.
		/// </summary>
		public IEnumerator FadeBlackToWhiteCoroutine(float borderFadeTime, float partFadeTime)
		{
			for (int i = 0; i < parts.Length; ++i)
			{
				SharedManager.Instance.FadeImage(parts[i].gameObject, 0, 0, false, 0, false, null);
				if (parts[i].subPart.activeSelf == true)
					SharedManager.Instance.FadeImage(parts[i].subPart, 0, 0, false, 0, false, null);
				SharedManager.Instance.FadeImage(parts[i].border, 1, 0, false, 0, true, null);
				if (parts[i].subBorder.activeSelf == true)
					SharedManager.Instance.FadeImage(parts[i].subBorder, 1, 0, false, 0, true, null);
				parts[i].border.GetComponent<Image>().color = Color.black;
			}

			float colorValue = 0;
			Color dark = Color.black;
			Color pale = Color.white;
			float inc = pale.b / borderFadeTime;
			while (colorValue < Color.white.b)
			{
				yield return null;
				colorValue += inc * Time.deltaTime;
				dark.r = colorValue;
				dark.g = colorValue;
				dark.b = colorValue;
				for (int i = 0; i < parts.Length; ++i)
				{
					parts[i].border.GetComponent<Image>().color = dark;
				}
			}
			
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i].border.GetComponent<Image>().color = Color.black;
				SharedManager.Instance.FadeImage(parts[i].gameObject, 1, partFadeTime, true, 0, true, null);
				if (parts[i].subPart.activeSelf == true)
					SharedManager.Instance.FadeImage(parts[i].subPart, 1, partFadeTime, true, 0, true, null);
			}
		}

		/// <summary>
		/// The tinting flag keeps a second pulse from starting. Clearing tinting ends the
		/// TintAnimation loop at its next check, and stopping the named border tween and reapplying
		/// group colors with full alpha restores the normal look immediately.
		/// </summary>
		public void TintToWhite(bool start)
		{
			if (start)
			{
				if (!tinting)
				{
					tinting = true;
					StartCoroutine (TintAnimation (1f, Color.white));
				}
			}
			else
			{
				tinting = false;
				StopCoroutine ("TintAnimation");
				iTween.StopByName(gameObject, name + "borderColorTween");
				ApplyGroupColor ();
				for (int i = 0; i < parts.Length; i++)
				{
					Color c;
					c = parts[i].border.GetComponent<Image>().color;
					c.a = 1f;
					parts[i].border.GetComponent<Image>().color = c;
					c = parts[i].GetComponent<Image>().color;
					c.a = 1f;
					parts[i].GetComponent<Image>().color = c;
				}
			}
		}

		/// <summary>
		/// Alternates every interval seconds between borders tinted toward newColor with legs faded
		/// out and the legs' starting border color with legs shown. The starting color is read from
		/// the legs only. When tinting ends, colors and leg alpha are restored.
		/// </summary>
		public IEnumerator TintAnimation(float interval, Color newColor)
		{
			Color oriColor = parts[2].border.GetComponent<Image>().color;
			while (tinting == true) {
				if (tinting == true)
				{
					BorderColorTo(newColor, interval);
					SharedManager.Instance.FadePanel(parts[2].gameObject, 0, interval, false, 0, false);
					yield return new WaitForSeconds(interval);
				}
				if (tinting == true) {
					BorderColorTo(oriColor, interval);
					SharedManager.Instance.FadePanel(parts[2].gameObject, 1, interval, false, 0, false);
					yield return new WaitForSeconds(interval);
				}
			}
			iTween.StopByName(gameObject, name + "borderColorTween");
			ApplyGroupColor ();
			SharedManager.Instance.FadePanel(parts[2].gameObject, 1f, interval, false, 0, false);
		}

		/// <summary>
		/// The tween is named after this object so TintToWhite and CharacterDie can stop it; each
		/// update calls UpdateBorderColor to paint every part's border.
		/// </summary>
		public void BorderColorTo(Color color, float time, string easeType = "linear")
		{
			Hashtable ht = new Hashtable();
			ht.Add("name", name + "borderColorTween");
			ht.Add("from", parts[2].border.GetComponent<Image>().color);
			ht.Add("to", color);
			ht.Add("time", time);
			ht.Add("easetype", easeType);
			ht.Add("onupdate", "UpdateBorderColor");
			iTween.ValueTo(gameObject, ht);
		}

		public void UpdateBorderColor(Color color)
		{
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i].border.GetComponent<Image>().color = color;
			}
		}

		public void SetCharacterPartBorderColor(CharacterPartBorderColor color)
		{
			for (int i = 0; i < parts.Length; i++)
			{
				parts[i].borderColor = color;
			}
		}

		/// <summary>
		/// Paints each part's border and sub-border with that part's stored border color.
		/// </summary>
		public void ApplyGroupColor()
		{
			foreach (CharacterPartObject part in parts)
			{
				Image partBorder = part.border.GetComponent<Image>();
				Image subPartBorder = part.subBorder.GetComponent<Image>();
				switch (part.borderColor)
				{
				case CharacterPartBorderColor.Black:
					partBorder.color = Color.black;
					subPartBorder.color = Color.black;
					break;
				case CharacterPartBorderColor.Green:
					partBorder.color = Color.green;
					subPartBorder.color = Color.green;
					break;
				case CharacterPartBorderColor.Red:
					partBorder.color = Color.red;
					subPartBorder.color = Color.red;
					break;
				case CharacterPartBorderColor.Yellow:
					partBorder.color = Color.yellow;
					subPartBorder.color = Color.yellow;
					break;
				case CharacterPartBorderColor.DarkGreen:
					partBorder.color = new UnityEngine.Color(134, 193, 111);
					subPartBorder.color = new UnityEngine.Color(134, 193, 111);
					break;
				}
			}
		}

		/// <summary>
		/// Any running pulse is stopped first; the pulse restarts only when the icon is shown.
		/// </summary>
		public void SetLevelUpIconState(bool state)
		{
			StopCoroutine("AnimateLevelUpReady");
			levelUpIcon.SetActive(state);
			if (state)
			{
				StartCoroutine(AnimateLevelUpReady());
			}
		}

		/// <summary>
		/// Moves the bar color linearly toward the target over one second, snaps to it, then swaps
		/// between yellow and the purple preset. The loop runs as long as the level-up icon is
		/// active in the hierarchy.
		/// </summary>
		public IEnumerator AnimateLevelUpReady()
		{
			float interval = 1f;
			float timer = 0f;

			Image img = bar.GetComponent<Image>();
			img.color = barColor;
			Color targetColor = Color.yellow;
			Color c = barColor;
			float rInc = (targetColor.r - c.r)/ interval;
			float gInc = (targetColor.g - c.g)/ interval;
			float bInc = (targetColor.b - c.b)/ interval;
			while (levelUpIcon.activeInHierarchy)
			{
				yield return null;
				c.r += rInc * Time.deltaTime;
				c.g += gInc * Time.deltaTime;
				c.b += bInc * Time.deltaTime;
				img.color = c;
				timer += Time.deltaTime;
				if (timer >= interval)
				{
					timer = 0;
					c = targetColor;
					img.color = c;
					targetColor = targetColor == Color.yellow ? SharedManager.Instance.colorPresets["purple"] : Color.yellow;
					rInc = (targetColor.r - c.r)/ interval;
					gInc = (targetColor.g - c.g)/ interval;
					bInc = (targetColor.b - c.b)/ interval;
				}
			}
		}

		/// <summary>
		/// Notifies the room first, then blocks input, hides icons and ends the tint pulse. Effects
		/// are skipped in the battle scene while frames are skipped. An available character loses
		/// head and body with explosion effects; one still merging loses only its legs. The death
		/// delegate runs while IsAlive is still true; the path is then cleared to null and the bar
		/// hidden.
		/// </summary>
		public void CharacterDie()
		{
			if (delegateRoomEntity != null)
				delegateRoomEntity.CharacterDeath (this);
			
			GetComponent<CanvasGroup>().blocksRaycasts = false;
			GetComponent<CanvasGroup>().interactable = false;
			superPowerIcon.SetActive(false);
			groundCircle.SetActive(false);
			int headId = 0;
			int bodyId = 1;
			int legId = 2;
			StopAllPartAnimations();
			
			tinting = false;
			StopCoroutine ("TintAnimation");
			iTween.StopByName(gameObject, name + "borderColorTween");
			ApplyGroupColor ();

			/* Skip animation because multiple objects being created and destroyed over and over again
			 * consumes too much memory and CPU.
			  * */
			bool animate;
			{
				Scene scene = SceneManager.GetActiveScene ();
				animate = (scene.name != "BattleScene" || !SingletonManager<BattleManager>.Instance.frameSkipping);
			}


			Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey ("CrewDeath");
			if (Character.IsAvailable)
			{
				parts[bodyId].active = false;
				parts[bodyId].SetState(false);
				if (animate)

				{
					GameObject animObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(
						animation,
						"AnimationObject",
						parts[bodyId].gameObject.transform.position,
						transform,
						false,
						true,
						null
					);
					animObject.name = "BodyExplodeAnimation";
				}
				parts[headId].active = false;
				parts[headId].SetState(false);
				if (animate)
				{
					GameObject animObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(
						animation,
						"AnimationObject",
						parts[headId].gameObject.transform.position,
						transform,
						false,
						true,
						null
					);
					animObject.name = "HeadExplodeAnimation";
				}
			}
			else
			{
				parts[legId].active = false;
				parts[legId].SetState(false);
				if (animate)
				{
					GameObject animObject = SingletonManager<AnimationManager>.Instance.CreateAnimationObject(
						animation,
						"AnimationObject",
						parts[legId].gameObject.transform.position,
						transform,
						false,
						true,
						null
					);
					animObject.name = "LegExplodeAnimation";
				}
			}

			if (characterDeathDelegate != null)
			{
				characterDeathDelegate(this);
			}

			IsAlive = false;
			parts[legId].active = false;
			barFrame.SetActive(false);
            path = null;
			if (animate)
				SingletonManager<SoundManager>.Instance.PlaySound("CharacterExplosion.wav", gameObject.transform.position);
		}

		/// <summary>
		/// A character still merging gets a breeding-tube sprite over it and its legs hidden.
		/// </summary>
		public void CheckCharacterAvailable()
		{
			if (!Character.IsAvailable)
			{
				parts[2].SetState(false);

				GameObject bubble = Instantiate(Resources.Load("GenericBottomObject"), gameObject.transform) as GameObject;
				SharedManager.Instance.SetImageWithUnitySprite(bubble.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharactersBreedingTube"), true, Image.Type.Sliced, false);
				bubble.transform.localScale = Vector3.one;
				bubble.transform.localPosition = Vector3.zero;
			}
		}

		public void RemoveGears()
		{
			for (int i = 0; i < parts.Length; ++i)
			{
				parts[i].subPart.SetActive(false);
				parts[i].subBorder.SetActive(false);
			}
		}

		/// <summary>
		/// Clears every sub part, applies non-weapon equipment as it is found and the weapon design
		/// last; if several weapons are equipped the last one listed is used. Group border colors
		/// are then reapplied.
		/// </summary>
		public void ShowGears()
		{
			RemoveGears();
			ItemDesign weaponDesign = null;
			if (Character != null && Character.EquippedItems != null)
			{
				foreach (Item equippedItem in Character.EquippedItems.ToArray())
				{
					if (equippedItem != null && equippedItem.ItemDesign != null)
					{
						if (equippedItem.ItemDesign.ItemSubType == ItemSubType.EquipmentWeapon)
						{
							weaponDesign = equippedItem.ItemDesign;
						}
						else if (equippedItem.ItemDesign.ItemType == ItemType.Equipment)
						{
							WearView(equippedItem.ItemDesign, equippedItem.ItemDesign.ItemSubType);
						}
					}
				}
			}
			if (weaponDesign != null)
			{
				WearView(weaponDesign, weaponDesign.ItemSubType);
			}
			ApplyGroupColor();
		}

		/// <summary>
		/// An item with a character part uses that part's sprites on the sub part and border;
		/// otherwise the item image goes to the part's own WearView. Only the head branch activates
		/// the sub part objects itself.
		/// </summary>
		public void WearView(ItemDesign itemDesign, ItemSubType subType)
		{
			if (subType == ItemSubType.EquipmentHead)
			{
				parts[0].subPart.SetActive(true);
				parts[0].subBorder.SetActive(true);

				if (itemDesign.CharacterPartId != 0)
				{
					SharedManager.Instance.SetImageWithUnitySprite(parts[0].subPart.GetComponent<Image>(), itemDesign.CharacterPart.StandardSprite, true, Image.Type.Simple, false);
					SharedManager.Instance.SetImageWithUnitySprite(parts[0].subBorder.GetComponent<Image>(), itemDesign.CharacterPart.StandardBorderSprite, true, Image.Type.Simple, false);
					parts[0].subBorder.GetComponent<CanvasGroup>().alpha = 1;
				}
				else
					parts[0].WearView(itemDesign.ImageSprite, subType);
			}
			else if (subType == ItemSubType.EquipmentBody)
			{
				if (itemDesign.CharacterPartId != 0)
				{
					SharedManager.Instance.SetImageWithUnitySprite(parts[1].subPart.GetComponent<Image>(), itemDesign.CharacterPart.StandardSprite, true, Image.Type.Simple, false);
					SharedManager.Instance.SetImageWithUnitySprite(parts[1].subBorder.GetComponent<Image>(), itemDesign.CharacterPart.StandardBorderSprite, true, Image.Type.Simple, false);
					parts[1].subBorder.GetComponent<CanvasGroup>().alpha = 1;
				}
				else
					parts[1].WearView(itemDesign.ImageSprite, subType);
			}
			else if (subType == ItemSubType.EquipmentLeg)
			{
				if (itemDesign.CharacterPartId != 0)
				{
					SharedManager.Instance.SetImageWithUnitySprite(parts[2].subPart.GetComponent<Image>(), itemDesign.CharacterPart.StandardSprite, true, Image.Type.Simple, false);
					SharedManager.Instance.SetImageWithUnitySprite(parts[2].subBorder.GetComponent<Image>(), itemDesign.CharacterPart.StandardBorderSprite, true, Image.Type.Simple, false);
					parts[2].subBorder.GetComponent<CanvasGroup>().alpha = 1;
				}
				else
					parts[2].WearView(itemDesign.ImageSprite, subType);
			}
		}

		/// <summary>
		/// The slot is one plus this character's index in the room's friendly list: slot 2 with
		/// grid width 25 centres at room x + 37.5, corrected by the rect centre, with feet on the
		/// room's floor. The object is briefly parented to the room layer so the position is set in
		/// room coordinates, then moved to the character layer.
		/// </summary>
		public void PlayTrainingAnimation()
		{
			//place the character in the room
			int charPosition = 1;
			foreach (CharacterEntity characterEntity in CurrentRoom.friendlyCharactersInRoom.ToArray())
			{
				if (characterEntity == this)
					break;
				charPosition += 1;
			}
			gameObject.transform.SetParent(shipEntity.roomLayer.transform);
			gameObject.transform.localScale = Vector3.one;
			gameObject.transform.localPosition = new Vector3(CurrentRoom.transform.localPosition.x + ((float)Grid.GRID_WIDTH * charPosition - (float)Grid.GRID_WIDTH / 2f) - GetComponent<RectTransform> ().rect.center.x,
				CurrentRoom.transform.localPosition.y + GetComponent<RectTransform>().rect.height / 2 - CurrentRoom.GetComponent<RectTransform>().rect.height, 0
			);
			gameObject.transform.SetParent(shipEntity.characterLayer.transform);
			gameObject.transform.localScale = Vector3.one;

			//animate contents
			parts[2].active = true;
		}

		/// <summary>
		/// Shows the countdown to the training end date, stops wandering and calls TrainingComplete
		/// when it reaches zero.
		/// </summary>
		public void StartTraining()
		{
			notification.SetActive(true);
			notificationIcon.SetActive(false);
			SharedManager.Instance.SetImageWithUnitySprite(notificationIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("donatedIcon"), false, Image.Type.Simple, false);
			notificationText.gameObject.SetActive(true);

			StopWander();

			PlayTrainingAnimation();
			Action action = () =>
			{
				TrainingComplete();
			};
			StartCoroutine(NotificationTimer((Character.TrainingEndDate - SharedManager.Instance.CurrentTime()).TotalSeconds, action));
		}

		/// <summary>
		/// Counts down in fixed-update steps, showing whole seconds; the end action runs once the
		/// remaining time drops to zero or below, immediately on the first frame if it starts
		/// there.
		/// </summary>
		public IEnumerator NotificationTimer(double startTime, Action endAction = null)
		{
			double timeRemaining = startTime;
			notificationText.text = SharedManager.Instance.ConvertTimeToString((int)timeRemaining, TimeFormat.Suffix, true);
			while (timeRemaining > 0)
			{
				yield return new WaitForFixedUpdate();
				timeRemaining -= Time.fixedDeltaTime;
				notificationText.text = SharedManager.Instance.ConvertTimeToString((int)timeRemaining, TimeFormat.Suffix, true);
			}
			if (endAction != null)
				endAction();
		}

		public void TrainingComplete()
		{
			notificationIcon.SetActive(true);
			notificationText.gameObject.SetActive(false);
			parts[2].active = false;
		}

		/// <summary>
		/// Hides the notification and idles the legs.
		/// </summary>
		public void RushTraining()
		{
			StopCoroutine("TrainingTimer");
			notification.SetActive(false);
			parts[2].active = false;
		}

		/// <summary>
		/// A merging character shows the egg emoji; a training character in a training room shows
		/// the gym animation.
		/// </summary>
		public void ShowBubbleAnimation()
		{
			if (!Character.IsAvailable)
			{
				if (bubbleIcon.GetComponent<AnimationObject>() != null)
				{
					bubbleIcon.GetComponent<AnimationObject>().StopAnimation();
				}
				bubbleFrame.SetActive(true);
				SharedManager.Instance.SetImageWithUnitySprite(bubbleIcon.GetComponent<Image>(), SingletonManager<SpriteManager>.Instance.GetSpriteByKey("CharacterEmojiEGG"), false, Image.Type.Simple, false);
			}
			else if (CurrentRoom.RoomDesign.RoomType == RoomType.Training)
			{
				if (Character.TrainingDesignId != 0)
				{
					bubbleFrame.SetActive(true);
					Animation anim = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("GymStrengthAnimation");
					SingletonManager<AnimationManager>.Instance.AddAnimationToObject(bubbleIcon, anim, false);
					bubbleIcon.GetComponent<AnimationObject>().PlayAnimation(true, false);
				}
			}
		}

		public void HideBubbleAnimation()
		{
			bubbleFrame.SetActive(false);
		}
		
		/// <summary>
		/// The loan lasts 24 hours from deployment: deployed 3 hours ago leaves 75600 seconds.
		/// </summary>
		public void StartDonationTimer()
		{
			StopCoroutine("NotificationTimer");
			notification.SetActive(true);
			notificationIcon.SetActive(false);
			notificationText.gameObject.SetActive(true);
			
			Action action = () =>
			{
				DonationTimerExpired();
			};
			StartCoroutine(NotificationTimer((double)(24 * 3600 - (SharedManager.Instance.CurrentTime() - Character.DeploymentDate).TotalSeconds), action));
		}
		
		public void ForceDonationExpire()
		{
			StopCoroutine("NotificationTimer");
			DonationTimerExpired();
		}
		
		/// <summary>
		/// A character whose owner ship is not this ship is removed from it, with a teleport effect
		/// and destruction when it has a room, or destroyed at once otherwise. On its own ship only
		/// the notification is hidden and the border set back to black.
		/// </summary>
		public void DonationTimerExpired()
		{
			if (Character.OwnerShipId != shipEntity.ship.ShipId)
			{
				if (shipEntity != null)
					shipEntity.characterEntities.Remove(this);
				if (Character.RoomId != 0)
				{
					Action endAction = () =>
					{
						Destroy(gameObject);
					};
					Animation anim = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("TeleportAnimationSent");
					SingletonManager<AnimationManager>.Instance.CreateAnimationObject(anim, "AnimationObject", Vector3.zero, transform, false, true, endAction);
					shipEntity.GetRoomEntityOnShipByID(Character.RoomId).friendlyCharactersInRoom.Remove(this);
				}
				else
				{
					Destroy(gameObject);
				}
			}
			else
			{
				notification.SetActive(false);
				SetCharacterPartBorderColor (CharacterPartBorderColor.Black);
				ApplyGroupColor ();
			}
		}
		
		/// <summary>
		/// Counts down to the character's available date, then removes the merge overlay.
		/// </summary>
		public void StartMergeTimer()
		{
			StopCoroutine("NotificationTimer");
			notification.SetActive(true);
			notificationIcon.SetActive(false);
			notificationText.gameObject.SetActive(true);
			
			Action action = () =>
			{
				MergeTimerExpired();
			};
			
			StartCoroutine(NotificationTimer((double)(Character.AvailableDate - SharedManager.Instance.CurrentTime()).TotalSeconds, action));
		}
		
		/// <summary>
		/// Moving the available date to now makes the character available at once.
		/// </summary>
		public void RushMerge()
		{
			Character.AvailableDate = SharedManager.Instance.CurrentTime();
			StopCoroutine("NotificationTimer");
			notification.SetActive(false);
			MergeTimerExpired();
		}
		
		public void MergeTimerExpired()
		{
			SetMergeState(false);
		}
		
		/// <summary>
		/// Shows the merge image and hides the legs together, or the reverse.
		/// </summary>
		public void SetMergeState(bool state)
		{
			parts[2].SetState(!state);
			mergeImage.SetActive(state);
		}

		public void SetGroundCircleColor(Color color)
		{
			groundCircle.GetComponent<Image>().color = color;
		}
		
		/// <summary>
		/// Waiting costs half the full cooldown, at least 1: a cooldown of 70 gives 35. Crew with a
		/// ship get green borders and circle, others red; circle children are hidden.
		/// </summary>
		public void AdventureWaitAction()
		{
			adventureActionCooldownTimer = Mathf.Max (1, AdventureActionCooldownTime / 2);
			SetCharacterPartBorderColor(Character.ShipId != 0 ? CharacterPartBorderColor.Green : CharacterPartBorderColor.Red);
			SetGroundCircleColor(Character.ShipId != 0 ? Color.green : Color.red);
			ApplyGroupColor();
			foreach (Transform child in groundCircle.transform)
			{
				child.gameObject.SetActive(false);
			}
		}
		
		/// <summary>
		/// Restarts the full cooldown with the same colors as AdventureWaitAction.
		/// </summary>
		public void AdventureRestartActionTimer()
		{
			adventureActionCooldownTimer = AdventureActionCooldownTime;
			SetCharacterPartBorderColor(Character.ShipId != 0 ? CharacterPartBorderColor.Green : CharacterPartBorderColor.Red);
			SetGroundCircleColor(Character.ShipId != 0 ? Color.green : Color.red);
			ApplyGroupColor();
			foreach (Transform child in groundCircle.transform)
			{
				child.gameObject.SetActive(false);
			}
		}
		
		/// <summary>
		/// Character targets take a random hit between half and all of (ATK + WPN/2)/2: ATK 10 and
		/// WPN 6 give 3.25 to 6.5, times 100 in Hp units. endAction runs after 0.5 s.
		/// </summary>
		public void AdventureAttackAction(GameEntity target, System.Action endAction)
		{
			WieldLaserGun();
			FireWeaponAtTargetInAdventure(target);
			switch (target.gameEntityType)
			{
			case GameEntityType.Character:
				CharacterEntity targetCharacter = target as CharacterEntity;
				double maxDamage = Math.Max(0, (Character.currentStats.ATK + Character.currentStats.WPN / 2d) / 2d);
				double minDamage = Math.Max(0, maxDamage / 2d);
				double damageDealt = UnityEngine.Random.Range((float)minDamage, (float)maxDamage);
				targetCharacter.Hp -= damageDealt * 100;
				targetCharacter.UpdateUI();
				break;
			}
			SharedManager.Instance.DelayAction(endAction, 0.5f);
		}

		/// <summary>
		/// The beam starts at the character's front edge, chosen by the sign of its x scale, and is
		/// scaled along x so it reaches the target: 120 units to the target with a 40-unit prefab
		/// gives scale 3.
		/// </summary>
		public void FireWeaponAtTargetInAdventure(GameEntity target)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("crewLaser.wav", transform.position);
			
			Animation anim = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("CharacterShootsLaser");
			anim.CreatePrefab(anim.prefab == null ? Resources.Load ("AnimationObject") as GameObject : null);
			GameObject animObject = GameObject.Instantiate(anim.prefab, transform.parent);
			animObject.transform.SetAsFirstSibling();
			animObject.name = name + "LaserFire";
			
			Vector3 animPos = Vector3.zero;
			if (transform.localScale.x > 0)
			{
				animPos = transform.localPosition + new Vector3(GetComponent<RectTransform>().rect.width - 3, GetComponent<RectTransform>().rect.height * 3.0f / 4.0f - 2, 0);
				animObject.GetComponent<RectTransform>().pivot = new Vector2(0, 0.5f);
			}
			else
			{
				animPos = transform.localPosition + new Vector3(-GetComponent<RectTransform>().rect.width + 3, GetComponent<RectTransform>().rect.height * 3.0f / 4.0f - 2, 0);
				animObject.GetComponent<RectTransform>().pivot = new Vector2(1, 0.5f);
			}
			animObject.transform.localPosition = animPos;
			{
				float length = Mathf.Abs(animPos.x - target.transform.localPosition.x) / animObject.GetComponent<RectTransform>().rect.width;
				animObject.transform.localScale = new Vector3(length, transform.localScale.y, 1);
			}
			animObject.GetComponent<AnimationObject>().anim = anim.prefab.GetComponent<AnimationObject>().anim;
			animObject.GetComponent<AnimationObject>().PlayAnimation(false, true);
		}

		/// <summary>
		/// Direction comes from which side the target is on; the beam leaves at a sixth of the body
		/// height and is stretched to reach the target.
		/// </summary>
		public void FireWeaponAtTarget(GameEntity target)
		{
			SingletonManager<SoundManager>.Instance.PlaySound("crewLaser.wav", transform.position);

			Animation anim = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("CharacterShootsLaser");
			anim.CreatePrefab(anim.prefab == null ? Resources.Load ("AnimationObject") as GameObject : null);
			GameObject animObject = GameObject.Instantiate(anim.prefab, transform.parent);
			animObject.name = name + "LaserFire";
			animObject.transform.localScale = Vector3.one;
			animObject.transform.SetAsFirstSibling();

			Vector3 animPos = Vector3.zero;
			if (transform.localPosition.x < target.transform.localPosition.x)
			{
				animPos = transform.localPosition + new Vector3(GetComponent<RectTransform>().rect.width - 3, GetComponent<RectTransform>().rect.height / 6, 0);
				animObject.GetComponent<RectTransform>().pivot = new Vector2(0, 1);
			}
			else
			{
				animPos = transform.localPosition + new Vector3(-GetComponent<RectTransform>().rect.width + 3, GetComponent<RectTransform>().rect.height / 6, 0);
				animObject.GetComponent<RectTransform>().pivot = new Vector2(1, 1);
			}
			animObject.transform.localPosition = animPos;
			{
				float length = Mathf.Abs(animPos.x - target.transform.localPosition.x) / animObject.GetComponent<RectTransform>().rect.width;
				animObject.transform.localScale = new Vector3(length, transform.localScale.y, 1);
			}
			animObject.GetComponent<AnimationObject>().anim = anim.prefab.GetComponent<AnimationObject>().anim;
			animObject.GetComponent<AnimationObject>().PlayAnimation(false, true);
		}

		/// <summary>
		/// Spawns three emitters: emitter i holds 5i particles and emits them evenly over its
		/// duration, at a random x across the body, for one second.
		/// </summary>
		public void HealAnimation()
		{
			GameObject particlePrefab = Resources.Load("ParticleObject") as GameObject;
			for (int i = 1; i <= 3; ++i)
			{
				UnityEngine.Sprite sprite = Resources.Load ("Props/charactersUpgradeEffect" + i, typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				GameObject p = Instantiate (particlePrefab, gameObject.transform);
				var ps = p.GetComponent<ParticleSystem>();
				var mainModule = ps.main;
				mainModule.maxParticles = i * 5;
				var velocityOverLifetimeModule = ps.velocityOverLifetime;
				velocityOverLifetimeModule.y = 30;
				var emissionModule = ps.emission;
				emissionModule.rateOverTime = mainModule.maxParticles / ps.main.duration;
				var uiParticle = p.GetComponent<UIParticleSystem>();
				uiParticle.particleSprite = sprite;
				p.transform.localScale = Vector3.one;
				p.transform.localPosition = new Vector3(UnityEngine.Random.Range(0f, (float)(int)Width), 0, 0);
				p.AddComponent<TimedLife>().lifetime = 1;
			}
		}

		/// <summary>
		/// Five emitters, holding 5 to 25 particles, are scattered across the body width plus 5
		/// units each side and live five seconds.
		/// </summary>
		public void RunLevelUpEffect()
		{
			GameObject particlePrefab = Resources.Load("ParticleObject") as GameObject;
			for (int i = 1; i <= 5; ++i)
			{
				UnityEngine.Sprite sprite = Resources.Load ("Props/charactersUpgradeEffect" + i, typeof(UnityEngine.Sprite)) as UnityEngine.Sprite;
				GameObject p = Instantiate (particlePrefab, gameObject.transform);
				var ps = p.GetComponent<ParticleSystem>();
				var mainModule = ps.main;
				mainModule.maxParticles = i * 5;
				var velocityOverLifetimeModule = ps.velocityOverLifetime;
				velocityOverLifetimeModule.y = 10;
				var emissionModule = ps.emission;
				emissionModule.rateOverTime = mainModule.maxParticles / ps.main.duration;
				var uiParticle = p.GetComponent<UIParticleSystem>();
				uiParticle.particleSprite = sprite;
				p.transform.localScale = Vector3.one;
				float xOffset = (float)Width / 2 + 5;
				p.transform.localPosition = new Vector3(UnityEngine.Random.Range(-xOffset, xOffset), UnityEngine.Random.Range(-5f, 5f), 0);
				p.AddComponent<TimedLife>().lifetime = 5;
			}
		}

		/// <summary>
		/// Pressing and holding for half a second opens the stats panel; releasing or dragging
		/// before then clears the flag so HoldTimer does nothing.
		/// </summary>
		public void OnPointerDown()
		{
			showingStatsPanel = true;
			StartCoroutine(HoldTimer());
		}

		public IEnumerator HoldTimer()
		{
			for (float timeElapsed = 0; showingStatsPanel && timeElapsed < 0.5f; timeElapsed += Time.deltaTime)
			{
				yield return null;
			}

			if (showingStatsPanel)
			{
				ShowStatsPanel ();
			}
		}

		public void OnPointerUp()
		{
			showingStatsPanel = false;
			CloseStatsPanel ();
		}

		public void OnPointerBeginDrag()
		{
			showingStatsPanel = false;
			CloseStatsPanel ();
		}

		/// <summary>
		/// Never shown in the adventure scene; shown for characters outside a room or whose
		/// showsStats is set. HP shows MaxHp in hundredths.
		/// </summary>
		public void ShowStatsPanel()
		{
			if (SceneManager.GetActiveScene().name != "AdventureScene")
			{
				if (Character.RoomId == 0 || showsStats)
				{
					CharacterStatsPanel panel = statsPanel.GetComponent<CharacterStatsPanel>();
					panel.levelText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("LVL") + ": " + Character.Level;
					panel.hpText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("HP") + ": " + MaxHp;
					panel.attackText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ATK") + ": " + Character.currentStats.ATK;
					panel.repairText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("RPR") + ": " + Character.currentStats.RPR;
					panel.abilityText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ABL") + ": " + Character.currentStats.ABL;
					panel.staminaText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("STA") + ": " + Character.currentStats.STA;
					panel.pilotText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("PLT") + ": " + Character.currentStats.PLT;
					panel.shieldText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("SHL") + ": " + Character.currentStats.SHL;
					panel.engineText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("ENG") + ": " + Character.currentStats.ENG;
					panel.weaponText.text = SingletonManager<LocalizationManager>.Instance.GetLocalizedText("WPN") + ": " + Character.currentStats.WPN;
					statsPanel.SetActive(true);
				}
			}
		}

		public void CloseStatsPanel()
		{
			statsPanel.SetActive (false);
		}

		/// <summary>
		/// Target actions are appended with their condition in design order, which sets their
		/// priority in TargetEventChoose; power actions add only their condition. Other action
		/// categories are ignored.
		/// </summary>
		public void TakeNewActions(List<CharacterDesignAction> designActions)
		{
			if (Character.targetActionList == null)
			{
				Character.targetActionList = new List<Dictionary<string, PSObject>>();
			}
			foreach (CharacterDesignAction action in designActions.ToArray())
			{
				ActionType succActionType = SingletonManager<AIManager>.Instance.GetActionTypeByID(action.ActionTypeId);
				ConditionType conditionType = SingletonManager<AIManager>.Instance.GetConditionTypeByID(action.ConditionTypeId);
				Dictionary<string, PSObject> designAction = new Dictionary<string, PSObject>();
				designAction.Add("CONDITION_DEFINE_STRING", conditionType);
				designAction.Add("ACTION_DEFINE_STRING", succActionType);
				
				if (succActionType.ActionTypeCategory == ActionTypeCategory.Target)
				{
					Character.targetActionList.Add(designAction);
				}
				else if (succActionType.ActionTypeCategory == ActionTypeCategory.UseSpecialPower)
				{
					Character.usePowerAIConditions.Add(conditionType);
				}
			}
		}
	}
}
