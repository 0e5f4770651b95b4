namespace PixelStarships
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;

	/**
	 * RoomEntity is a room placed on a ship: its health (system power, in hundredths like the designs), the power
	 * the ship gives it, the crew in it and targeting it, its modules, and in the ship view its construction and
	 * resources. The room kinds (weapons, reload rooms, shields, reactors, lifts...) build on it.
	 */
	public class RoomEntity : GameEntity
	{
		public Room room;

		//The design of a room still in the inventory (it has no room yet)
		public RoomDesign inventoryRoomDesign;

		public GameObject[] door = new GameObject[0];

		public GameObject frame;

		public GameObject exterior;

		public GameObject resourceObject;

		public GameObject moduleContainer;

		public List<ModuleEntity> modules = new List<ModuleEntity>();

		//Characters waiting for this room to serve them (a lift's riders, a teleport's passengers)
		public List<CharacterEntity> characterQueue = new List<CharacterEntity>();

		public List<CharacterEntity> friendlyCharactersInRoom = new List<CharacterEntity>();

		public List<CharacterEntity> enemyCharactersInRoom = new List<CharacterEntity>();

		public List<CharacterEntity> friendlyTargetingCharacters = new List<CharacterEntity>();

		private List<CharacterEntity> enemyTargetingCharacters = new List<CharacterEntity>();

		private double? _hp;

		private int _assignedPower;

		private RoomEntity _targetRoom;

		private int fireFrames;

		private bool stunShown;

		private bool constructionTimerRunning;

		private bool resourceGenerationRunning;

		private bool resourceTriggerSet;

		public RoomEntity()
		{
			gameEntityType = GameEntityType.Room;
		}

		public RoomDesign RoomDesign
		{
			get { return room != null ? room.RoomDesign : inventoryRoomDesign; }
		}

		//The room's height on the ship, from its rows
		public new float Height
		{
			get { return (float)(RoomDesign.Rows * Grid.GRID_WIDTH); }
		}

		public override int Id
		{
			get { return room != null ? room.RoomId : 0; }
		}

		//A room's health is its system power (a reactor's, the power it makes)
		public override double MaxHp
		{
			get { return Math.Max(RoomDesign.MaxSystemPower, RoomDesign.MaxPowerGenerated); }
		}

		//The room's health: full when the room is created, down with damage and up with repairs
		public override double Hp
		{
			// A null _hp means full health until the first set.
			get { return _hp ?? MaxHp; }
			set
			{
				// Clamped to the range 0..MaxHp.
				_hp = Math.Max(0, Math.Min(MaxHp, value));
				if (room != null)
				{
					room.SystemPower = _hp.Value;
				}
				//A damaged room can't hold the power it had: the rest goes back to the ship
				if (AssignedPower > MaxSystemPower)
				{
					if (shipEntity != null)
					{
						// For example, with 4 bars assigned and Hp dropping to 250, MaxSystemPower
						// is 2, so 2 bars go back to the ship.
						shipEntity.TotalAvailablePower += AssignedPower - MaxSystemPower;
					}
					AssignedPower = MaxSystemPower;
				}
			}
		}

		//The power bars the room can take now: one a hundred of health
		public int MaxSystemPower
		{
			// The cast truncates, so Hp 250 gives 2 bars and Hp 99 gives 0.
			get { return (int)(Hp / 100); }
		}

		public virtual int AssignedPower
		{
			get { return _assignedPower; }
			set
			{
				_assignedPower = value;
				if (room != null)
				{
					room.AssignedPower = value;
					// A stealth room's power change updates cloaking only while a battle has both
					// ships set.
					if (room.RoomType == RoomType.Stealth && SingletonManager<BattleManager>.Instance.gameManager != null
						&& SingletonManager<BattleManager>.Instance.gameManager.attackingShipEntity != null
						&& SingletonManager<BattleManager>.Instance.gameManager.defendingShipEntity != null)
					{
						SingletonManager<BattleManager>.Instance.CloakingCapacityChanged();
					}
				}
			}
		}

		public virtual RoomEntity TargetRoom
		{
			get { return _targetRoom; }
			set
			{
				_targetRoom = value;
				// Needs room to be set, and for a non-null target, the target's room too. A null
				// target is stored as id 0, which CanShoot treats as no target.
				room.TargetRoomId = value != null ? value.room.RoomId : 0;
			}
		}

		//The bonus the crew at work in the room gives to its reload (the room kinds say which stat counts)
		public virtual double CharacterBonus
		{
			get { return 0; }
		}

		public override Vector2Double PositionInWorld
		{
			get
			{
				double width = RoomDesign.Columns * Grid.GRID_WIDTH;
				double height = RoomDesign.Rows * Grid.GRID_WIDTH;
				Vector3 shipScale = shipEntity.transform.localScale;
				// Centre of the room in world space. Position is taken as the top-left corner, so
				// x gains half the width and y loses half the height, then both are scaled by the
				// ship.
				return new Vector2Double(shipEntity.Position.x + (Position.x + width / 2) * shipScale.x, shipEntity.Position.y + (Position.y - height / 2) * shipScale.y);
			}
		}

		public List<CharacterEntity> AllFriendlyCharacterEntitiesInRoom
		{
			// The raw lists may still hold null or dead characters. These views filter them out.
			get { return friendlyCharactersInRoom.FindAll(c => c != null && c.IsAlive); }
		}

		public List<CharacterEntity> AllEnemyCharacterEntitiesInRoom
		{
			get { return enemyCharactersInRoom.FindAll(c => c != null && c.IsAlive); }
		}

		//How many modules the room can hold: the researched module capacity, for rooms of more than one cell
		public int ModuleCapacity
		{
			get
			{
				Research research = SingletonManager<ResearchManager>.Instance.GetHighestCompletedResearchOfType(ResearchDesignType.ModuleCapacity);
				// A one-cell room holds no module, whatever research is done.
				if (research == null || RoomDesign.Rows * RoomDesign.Columns <= 1)
				{
					return 0;
				}
				return research.ResearchDesign.Argument;
			}
		}

		//The defence bonus (in %) the armor next to the room gives it
		public int GetTotalArmorBuff
		{
			get
			{
				int buff = 0;
				foreach (RoomEntity other in shipEntity.roomEntities.ToArray())
				{
					// Only walls placed on the ship count. Inventory walls and the room itself are
					// skipped.
					if (other == this || other.room == null || other.room.RoomType != RoomType.Wall || other.room.RoomStatus == RoomStatus.Inventory)
					{
						continue;
					}
					bool overlapX = other.room.Column < room.Column + RoomDesign.Columns && other.room.Column + other.RoomDesign.Columns > room.Column;
					bool overlapY = other.room.Row < room.Row + RoomDesign.Rows && other.room.Row + other.RoomDesign.Rows > room.Row;
					bool touchX = other.room.Column + other.RoomDesign.Columns == room.Column || other.room.Column == room.Column + RoomDesign.Columns;
					bool touchY = other.room.Row + other.RoomDesign.Rows == room.Row || other.room.Row == room.Row + RoomDesign.Rows;
					// A wall counts when it shares part of an edge with the room. Touching only at
					// a corner gives no buff. For example, a room at column 2 with 3 columns is
					// touched by a wall at column 5 whose rows overlap the room's.
					if ((touchX && overlapY) || (touchY && overlapX))
					{
						buff += other.RoomDesign.DefaultDefenceBonus;
					}
				}
				return buff;
			}
		}

		void Start()
		{
			if (room != null)
			{
				ArrangeModules();
				UpdateRoomStatusOverlay();
				// The room's resources are shown only outside battle.
				if (SingletonManager<BattleManager>.Instance.currentBattle == null)
				{
					CheckNotifications();
				}
			}
		}

		#region Battle

		public override void PassiveStatusCheck()
		{
			//A burning room hurts the crew in it every second
			if (fireFrames > 0)
			{
				fireFrames--;
				// Damage falls whenever the frames left are a multiple of FrameSize. For example,
				// FrameSize 40 and 120 frames of fire give hits at 80, 40 and 0, so 3 hits of 100.
				if (fireFrames % SingletonManager<BattleManager>.Instance.FrameSize == 0)
				{
					foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
					{
						characterEntity.TakeFireDamage(100);
					}
					foreach (CharacterEntity characterEntity in enemyCharactersInRoom.ToArray())
					{
						characterEntity.TakeFireDamage(100);
					}
				}
			}
		}

		//Every frame: the commands of the frame, the AI, the room's own work and its modules'
		public override void RunNextFrame()
		{
			// A command runs only on its own frame. ToArray lets a command change the list while
			// it runs.
			foreach (Command command in commands.ToArray())
			{
				if (command.Frame == SingletonManager<BattleManager>.Instance.currentFrame)
				{
					RunCommand(command);
				}
			}
			// AI runs before the room's actions, so the room works this frame with the power the
			// AI just gave it.
			AICheck();
			RunActions();
			foreach (ModuleEntity module in modules.ToArray())
			{
				if (module != null)
				{
					module.RunNextFrame();
				}
			}
		}

		//A plain room (a bedroom, a corridor...) has no work of its own; the room kinds add theirs
		public override void RunActions()
		{
		}

		public override void RunCommand(Command command)
		{
			switch (command.CommandType)
			{
				case BattleCommandType.SetRoomPower:
					SetPower(command.Parameter);
					break;
				case BattleCommandType.SetTarget:
					TargetRoom = (RoomEntity)command.target;
					break;
			}
		}

		//Unless the player powers the ship by hand, a room takes what free power it can hold
		public override void AICheck()
		{
			if (!manualPower && !shipEntity.manualPower && UsesPower && AssignedPower < MaxSystemPower && shipEntity.TotalAvailablePower > 0)
			{
				// Asking for MaxSystemPower lets SetPower cap the rise at the ship's free power.
				SetPower(MaxSystemPower);
			}
		}

		public override void SetStunAnimation(bool state)
		{
			if (stunShown != state)
			{
				stunShown = state;
				UpdateRoomStatusOverlay();
			}
		}

		public override void StopWorking()
		{
			if (room != null)
			{
				room.Progress = 0;
			}
		}

		public override void KeepWorking()
		{
		}

		//Rooms that run on the ship's power (reactors make it, plain rooms have none)
		internal bool UsesPower
		{
			get { return room != null && !(this is LiftEntity) && RoomDesign.MaxSystemPower > 0 && RoomDesign.MaxPowerGenerated == 0 && room.RoomStatus != RoomStatus.Inventory; }
		}

		//Powers the room with the given bars, as far as its health and the ship's free power allow
		private void SetPower(int power)
		{
			// For example, asking 5 with 3 bars of health, 1 assigned and 1 free on the ship:
			// wanted is 3, the change of 2 is cut to 1, leaving 2 assigned and 0 free. Lowering
			// power is never limited, and the freed bars go back to the ship.
			int wanted = Mathf.Clamp(power, 0, MaxSystemPower);
			int change = wanted - AssignedPower;
			if (change > 0)
			{
				change = Math.Min(change, shipEntity.TotalAvailablePower);
			}
			if (change != 0)
			{
				shipEntity.TotalAvailablePower -= change;
				AssignedPower += change;
			}
		}

		//At the start of a battle the room sets to work, powered as much as the ship can
		public virtual void PrepareForBattle()
		{
			// Reset to 0 first, so SetPower takes the room's full share from the ship's free
			// power.
			AssignedPower = 0;
			if (UsesPower)
			{
				SetPower(MaxSystemPower);
			}
			KeepWorking();
		}

		//Takes damage: sandbags absorb it first, then the room; what the room can't take is returned (it goes to the hull)
		public virtual int TakeDamage(int damage)
		{
			// Sandbags absorb in list order, each up to its remaining hp. EMPed sandbags absorb
			// nothing.
			foreach (ModuleEntity module in modules.ToArray())
			{
				SandbagModuleEntity sandbag = module as SandbagModuleEntity;
				if (sandbag != null && !sandbag.EMPed && damage > 0)
				{
					int absorbed = Math.Min(damage, sandbag.HpRemaining);
					sandbag.AbsorbDamage(absorbed);
					damage -= absorbed;
				}
			}
			bool wasWorking = Hp > 0;
			// The room takes at most its Hp. For example, 300 Hp and 500 damage left after
			// sandbags leaves Hp at 0 and returns 200. StopWorking runs only on the hit that
			// destroys the room.
			int taken = (int)Math.Min(Hp, damage);
			Hp -= taken;
			if (wasWorking && Hp <= 0)
			{
				StopWorking();
			}
			return damage - taken;
		}

		public virtual void RepairRoom(int repair)
		{
			bool wasDestroyed = Hp <= 0;
			Hp += repair;
			// KeepWorking and Respawned run only when a repair brings a destroyed room back above
			// 0.
			if (wasDestroyed && Hp > 0)
			{
				KeepWorking();
				Respawned();
			}
			UpdateRoomStatusOverlay();
		}

		//Called when a destroyed room works again
		public virtual void Respawned()
		{
		}

		public void AffectedByMissile(MissileEntity missile)
		{
			int frameSize = SingletonManager<BattleManager>.Instance.FrameSize;
			// EMP and fire lengths are seconds turned into frames. A hit can only lengthen a
			// running effect, never shorten it.
			pauseCount = Math.Max(pauseCount, missile.missileDesign.EMPLength * frameSize);
			fireFrames = Math.Max(fireFrames, missile.missileDesign.FireLength * frameSize);
		}

		public void CharactersTakeDamage(int damage)
		{
			foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
			{
				characterEntity.Hp -= damage;
			}
			foreach (CharacterEntity characterEntity in enemyCharactersInRoom.ToArray())
			{
				characterEntity.Hp -= damage;
			}
		}

		//A character's special power used on the room
		public void CharacterUsedSuperPower(CharacterEntity characterEntity)
		{
			double ability = characterEntity.Character.currentStats.ABL;
			int frameSize = SingletonManager<BattleManager>.Instance.FrameSize;
			switch (characterEntity.Character.CharacterDesign.SpecialAbilityType)
			{
				case SpecialAbilityType.DeductReload:
					// DeductReload pauses the room for ABL seconds.
					pauseCount = Math.Max(pauseCount, (int)(ability * frameSize));
					break;
				case SpecialAbilityType.AddReload:
					// AddReload adds ABL percent of progress, capped at full. For example, ABL 25
					// adds 0.25.
					room.Progress = Math.Min(1, room.Progress + ability / 100d);
					break;
				case SpecialAbilityType.SetFire:
					fireFrames = Math.Max(fireFrames, (int)(ability * frameSize));
					break;
			}
		}

		public void CharacterEnter(CharacterEntity characterEntity)
		{
			// Crew with the room's owner are friendly. Modules trigger only when an intruder first
			// enters, since a repeat entry fails the Contains check.
			if (characterEntity.OwnerId == OwnerId)
			{
				if (!friendlyCharactersInRoom.Contains(characterEntity))
				{
					friendlyCharactersInRoom.Add(characterEntity);
				}
			}
			else if (!enemyCharactersInRoom.Contains(characterEntity))
			{
				enemyCharactersInRoom.Add(characterEntity);
				//An intruder sets off the room's modules
				foreach (ModuleEntity module in modules.ToArray())
				{
					module.Trigger();
				}
			}
		}

		public virtual void CharacterLeave(CharacterEntity characterEntity)
		{
			friendlyCharactersInRoom.Remove(characterEntity);
			enemyCharactersInRoom.Remove(characterEntity);
		}

		public void CharacterLeaveQueue(CharacterEntity characterEntity)
		{
			characterQueue.Remove(characterEntity);
		}

		public void CharacterTargeting(CharacterEntity characterEntity)
		{
			List<CharacterEntity> targeting = characterEntity.OwnerId == OwnerId ? friendlyTargetingCharacters : enemyTargetingCharacters;
			if (!targeting.Contains(characterEntity))
			{
				targeting.Add(characterEntity);
			}
		}

		internal void CharacterStopTargeting(CharacterEntity characterEntity)
		{
			friendlyTargetingCharacters.Remove(characterEntity);
			enemyTargetingCharacters.Remove(characterEntity);
		}

		public virtual void CharacterDeath(CharacterEntity deadCharacterEntity)
		{
			// A dead character is dropped from every list the room keeps of it.
			CharacterLeave(deadCharacterEntity);
			CharacterStopTargeting(deadCharacterEntity);
			CharacterLeaveQueue(deadCharacterEntity);
		}

		//The place (0 = leftmost cell of the room's floor) the character has or would get in the room, -1 when it is full
		public int GetCharacterPositionFromRoom(CharacterEntity characterEntity)
		{
			List<CharacterEntity> targeting = characterEntity.OwnerId == OwnerId ? friendlyTargetingCharacters : enemyTargetingCharacters;
			// Dead characters are dropped first, so the living close up the places. A newcomer
			// gets the next place. For example, with 3 columns and 3 already targeting, a newcomer
			// gets -1.
			targeting.RemoveAll(c => c == null || !c.IsAlive);
			int index = targeting.IndexOf(characterEntity);
			if (index == -1)
			{
				index = targeting.Count;
			}
			return index < RoomDesign.Columns ? index : -1;
		}

		//The floor cell of the room at a place
		public Grid GetGridByPositionNum(int position)
		{
			if (position < 0 || position >= RoomDesign.Columns)
			{
				return null;
			}
			// Floor cells are on the room's bottom row, room.Row + Rows - 1.
			return shipEntity.gridMap.grid[room.Column + position, room.Row + RoomDesign.Rows - 1];
		}

		public virtual int GetAmmoCount()
		{
			return 0;
		}

		public void RotateLauncher(float angle)
		{
			if (exterior != null)
			{
				exterior.transform.localEulerAngles = new Vector3(exterior.transform.localEulerAngles.x, exterior.transform.localEulerAngles.y, angle);
			}
		}

		public void ModuleMakeEffect(ModuleEntity module)
		{
			// Only enemies in the room are hit, by the module's EnhancementValue converted to an
			// int.
			int damage = Singleton<SharedManager>.Instance.ConvertDoubleTo3DigitInt(module.item.ItemDesign.EnhancementValue);
			foreach (CharacterEntity characterEntity in enemyCharactersInRoom.ToArray())
			{
				characterEntity.Hp -= damage;
			}
		}

		public override int FriendlyCountWithReference(GameEntity gameEntity)
		{
			// Counts are from the reference entity's side: crew of its owner are its friends.
			return (gameEntity.OwnerId == OwnerId ? AllFriendlyCharacterEntitiesInRoom : AllEnemyCharacterEntitiesInRoom).Count;
		}

		public override int EnemyCountWithReference(GameEntity gameEntity)
		{
			return (gameEntity.OwnerId == OwnerId ? AllEnemyCharacterEntitiesInRoom : AllFriendlyCharacterEntitiesInRoom).Count;
		}

		#endregion

		#region Look

		//Tints the room by its state: grey while built or stunned, red when destroyed in battle
		public void UpdateRoomStatusOverlay()
		{
			Image image = GetComponent<Image>();
			if (image == null || room == null)
			{
				return;
			}
			bool inBattle = SingletonManager<BattleManager>.Instance.currentBattle != null;
			// Red for a destroyed room in battle takes priority over the grey of stun or
			// construction.
			if (inBattle && Hp <= 0)
			{
				image.color = Color.red;
			}
			else if (stunShown || room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading || room.RoomStatus == RoomStatus.UnderConstruction)
			{
				image.color = Color.grey;
			}
			else
			{
				image.color = Color.white;
			}
			// The flag keeps a second construction coroutine from starting while one runs.
			if (!inBattle && (room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading) && !constructionTimerRunning)
			{
				constructionTimerRunning = true;
				StartCoroutine("RoomConstructionTimer");
			}
		}

		//Shows the construction sprite while the room is built, else the design's sprite
		public void SetRoomAnimationFrame()
		{
			if (room == null)
			{
				return;
			}
			bool building = room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.UnderConstruction;
			int spriteId = building ? RoomDesign.ConstructionSpriteId : RoomDesign.ImageSpriteId;
			Singleton<SharedManager>.Instance.SetImageWithUnitySprite(gameObject, SingletonManager<SpriteManager>.Instance.GetSpriteById(spriteId), false);
		}

		public void AnimateBlink(int times, float duration)
		{
			StartCoroutine(Blink(times, duration, Color.white));
		}

		public void PoisonAnimation()
		{
			StartCoroutine(Blink(3, 0.5f, Color.green));
		}

		private IEnumerator Blink(int times, float duration, Color color)
		{
			Image image = GetComponent<Image>();
			Color original = image.color;
			// Each blink is an on half and an off half. Max(1) guards times 0. For example, 3
			// blinks in 0.5 gives intervals of 0.5/6. The original colour is restored after each
			// blink.
			float interval = duration / Math.Max(1, times * 2);
			for (int i = 0; i < times; i++)
			{
				image.color = new Color(color.r, color.g, color.b, 0.4f);
				yield return new WaitForSeconds(interval);
				image.color = original;
				yield return new WaitForSeconds(interval);
			}
		}

		//Shows the room's modules (the items in room.ModuleItems) in its module container
		public void ArrangeModules()
		{
			// Rebuilds from scratch. Old module objects are destroyed first, so calling again does
			// not duplicate them.
			foreach (ModuleEntity module in modules.ToArray())
			{
				if (module != null)
				{
					Destroy(module.gameObject);
				}
			}
			modules.Clear();
			if (room == null || room.ModuleItems == null)
			{
				return;
			}
			foreach (Item item in room.ModuleItems.ToArray())
			{
				if (item == null)
				{
					continue;
				}
				GameObject moduleObject = Instantiate(Resources.Load("GenericCenterObject"), moduleContainer.transform) as GameObject;
				moduleObject.name = item.ItemDesign.ItemDesignName;
				moduleObject.transform.localScale = Vector3.one;
				string moduleKind = item.ItemDesign.ModuleType.ToString();
				// The type is picked by the enum's name. Any kind other than Trap or Sandbag gets
				// the base ModuleEntity.
				Type moduleType = moduleKind == "Trap" ? typeof(TrapModuleEntity) : moduleKind == "Sandbag" ? typeof(SandbagModuleEntity) : typeof(ModuleEntity);
				ModuleEntity module = (ModuleEntity)moduleObject.AddComponent(moduleType);
				//Marked as a module, so that a selection of it is let go of as one
				moduleObject.AddComponent<ButtonData>().buttonType = ButtonType.Module;
				module.InitializeModule(item, this);
				modules.Add(module);
			}
		}

		public void DestroyAll()
		{
			// Coroutines are stopped before the objects they touch are destroyed.
			StopRoomConstructionTimer();
			StopResourceGeneration();
			foreach (ModuleEntity module in modules.ToArray())
			{
				if (module != null)
				{
					Destroy(module.gameObject);
				}
			}
			modules.Clear();
			foreach (GameObject part in new GameObject[] { exterior, resourceObject, frame, moduleContainer })
			{
				if (part != null)
				{
					Destroy(part);
				}
			}
			foreach (GameObject part in door)
			{
				if (part != null)
				{
					Destroy(part);
				}
			}
			characterQueue.Clear();
			friendlyCharactersInRoom.Clear();
			enemyCharactersInRoom.Clear();
			friendlyTargetingCharacters.Clear();
			enemyTargetingCharacters.Clear();
		}

		#endregion

		#region Construction

		//Smoke puffs over the room while it is being built
		public void CreateBuildSmokeParticles()
		{
			GameObject particlePrefab = Resources.Load("ParticleObject") as GameObject;
			for (int i = 0; i < RoomDesign.Columns; i++)
			{
				GameObject particles = Instantiate(particlePrefab, transform);
				particles.transform.localScale = Vector3.one;
				// One puff per column, centred on its cell and halfway down the room.
				particles.transform.localPosition = new Vector3((float)((i + 0.5) * Grid.GRID_WIDTH), -Height / 2, 0);
				particles.AddComponent<TimedLife>().lifetime = 2;
			}
		}

		private IEnumerator RoomConstructionTimer()
		{
			// Checked once a second, so the end is noticed up to a second late. A room set to null
			// also ends the wait.
			while (room != null && room.ConstructionTimeRemaining > 0)
			{
				yield return new WaitForSeconds(1f);
			}
			constructionTimerRunning = false;
			ConstructionFinished(false);
		}

		public void StopRoomConstructionTimer()
		{
			// Stopping by name works because the coroutine was started by name.
			StopCoroutine("RoomConstructionTimer");
			constructionTimerRunning = false;
		}

		//The building (or upgrade) of the room is over; a cancelled upgrade keeps the old design
		public void ConstructionFinished(bool cancelled)
		{
			StopRoomConstructionTimer();
			// The new design applies only on completion. A cancelled upgrade keeps the old one,
			// and either way the status returns to Normal.
			if (!cancelled && room.RoomStatus == RoomStatus.Upgrading && room.upgradeToRoomDesign != null)
			{
				room.RoomDesignId = room.upgradeToRoomDesign.RoomDesignId;
			}
			room.upgradeToRoomDesign = null;
			room.RoomStatus = RoomStatus.Normal;
			if (!cancelled)
			{
				SingletonManager<SoundManager>.Instance.PlaySound("constructionComplete.wav", transform.position);
			}
			SetRoomAnimationFrame();
			UpdateRoomStatusOverlay();
			CheckNotifications();
		}

		#endregion

		#region Prestige

		//Two crews in a bedroom may be merged into a higher being when both are at their top level, of the same
		//rarity, and neither special nor legendary

		public bool CharactersLevelsValidForPrestige
		{
			// Exactly two crews in the room, both at or above their design's maximum level.
			get { return friendlyCharactersInRoom.Count == 2 && friendlyCharactersInRoom.TrueForAll(c => c.Character.Level >= c.Character.CharacterDesign.MaxCharacterLevel); }
		}

		public bool CharactersRarityNotSpecial
		{
			get { return friendlyCharactersInRoom.TrueForAll(c => c.Character.CharacterDesign.Rarity != Rarity.Special); }
		}

		public bool CharactersRarityNotMaxRank
		{
			get { return friendlyCharactersInRoom.TrueForAll(c => c.Character.CharacterDesign.Rarity != Rarity.Legendary); }
		}

		public bool CharactersRarityValidForPrestige
		{
			// Reads entries 0 and 1, so the count check must come first.
			get { return friendlyCharactersInRoom.Count == 2 && friendlyCharactersInRoom[0].Character.CharacterDesign.Rarity == friendlyCharactersInRoom[1].Character.CharacterDesign.Rarity; }
		}

		//The minerals the merge costs: the experience both crews took to reach their level
		public int PrestigeCost
		{
			get
			{
				int cost = 0;
				foreach (CharacterEntity characterEntity in friendlyCharactersInRoom.ToArray())
				{
					// Each crew's share depends on its level and rarity.
					cost += SingletonManager<CharacterManager>.Instance.GetXPRequired(characterEntity.Character.Level, characterEntity.Character.CharacterDesign.Rarity);
				}
				return cost;
			}
		}

		#endregion

		#region Resources

		private bool IsResourceRoom
		{
			get { return room != null && (RoomDesign.ManufactureType == ItemType.Mineral || RoomDesign.ManufactureType == ItemType.Gas); }
		}

		//What the room has made since its last collection, up to what it can hold
		private int ResourcesGenerated
		{
			get
			{
				double seconds = (Singleton<SharedManager>.Instance.CurrentTime() - room.ManufactureStartDate).TotalSeconds;
				// For example, a rate of 0.5 per second over 100 seconds gives 50, capped at
				// capacity. A start date in the future gives 0.
				return (int)Math.Max(0, Math.Min(RoomDesign.ManufactureCapacity, seconds * RoomDesign.ManufactureRate));
			}
		}

		//Shows the room's collectable resources
		public void CheckNotifications()
		{
			if (!IsResourceRoom || room.RoomStatus != RoomStatus.Normal)
			{
				return;
			}
			if (resourceObject == null)
			{
				// A new resource object needs its click trigger set again.
				resourceObject = new GameObject("Resource", typeof(RectTransform));
				resourceObject.transform.SetParent(transform, false);
				resourceTriggerSet = false;
			}
			ItemEntity itemEntity = resourceObject.GetComponent<ItemEntity>();
			if (itemEntity == null)
			{
				itemEntity = resourceObject.AddComponent<ItemEntity>();
			}
			if (!resourceTriggerSet)
			{
				// Set once per object, so one click collects only once.
				resourceTriggerSet = true;
				Singleton<SharedManager>.Instance.SetEventTrigger(resourceObject, EventTriggerType.PointerClick, (data) => { resourceObject.GetComponent<ItemEntity>().CollectResources(); });
			}
			itemEntity.type = RoomDesign.ManufactureType;
			itemEntity.maximum = RoomDesign.ManufactureCapacity;
			itemEntity.sourceRoom = this;
			itemEntity.Quantity = ResourcesGenerated;
			if (!resourceGenerationRunning)
			{
				resourceGenerationRunning = true;
				StartCoroutine("ResourceGeneration");
			}
		}

		private IEnumerator ResourceGeneration()
		{
			// The loop ends once StopResourceGeneration clears the flag.
			while (resourceGenerationRunning)
			{
				yield return new WaitForSeconds(1f);
				if (resourceObject != null)
				{
					resourceObject.GetComponent<ItemEntity>().Quantity = ResourcesGenerated;
				}
			}
		}

		public void StopResourceGeneration()
		{
			resourceGenerationRunning = false;
			StopCoroutine("ResourceGeneration");
		}

		//Moves what the room made into the ship's stock (up to its capacity); it goes on making more unless stopped
		public void CollectResources(bool showCollection, bool keepGenerating)
		{
			if (!IsResourceRoom)
			{
				return;
			}
			int amount = ResourcesGenerated;
			Ship ship = shipEntity.ship;
			if (RoomDesign.ManufactureType == ItemType.Mineral)
			{
				// Whatever exceeds the ship's capacity is not kept, since the clock restarts below
				// anyway.
				ship.TotalMinerals = Math.Min(ship.TotalMinerals + amount, ship.MineralCapacity);
			}
			else
			{
				ship.TotalGas = Math.Min(ship.TotalGas + amount, ship.GasCapacity);
			}
			// Restarting the clock empties what the room has stored.
			room.ManufactureStartDate = Singleton<SharedManager>.Instance.CurrentTime();
			if (showCollection && amount > 0)
			{
				GameObject textObject = Instantiate(SingletonManager<BattleManager>.Instance.textPrefab, transform.parent);
				textObject.transform.localPosition = transform.localPosition;
				textObject.GetComponent<Text>().text = "+" + amount;
				Singleton<SharedManager>.Instance.FadeText(textObject, 0f, 1f, false);
			}
			//The resource panel shows the new totals, as after the game's other resource changes
			MainSceneUIManager uiManager = FindObjectOfType<MainSceneUIManager>();
			if (uiManager != null)
			{
				uiManager.UpdateResourcePanel();
			}
			if (keepGenerating)
			{
				CheckNotifications();
			}
			else
			{
				StopResourceGeneration();
				if (resourceObject != null)
				{
					resourceObject.GetComponent<ItemEntity>().Quantity = 0;
				}
			}
		}

		#endregion
	}
}
