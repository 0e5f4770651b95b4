/*
 * Models a ship in a scene, working in grid cells, rooms, crew and lift cars. CreateGrids builds
 * the cell objects and the GridMap. Everything that reads gridMap (position-to-cell lookups, room
 * floor cells, lift placement, paths) relies on it having run first. In battle,
 * TotalAvailablePower is shared with the rooms: RoomEntity draws power from it and gives power
 * back to it. ReadjustEnergyReactorAvailablePower takes power back from battleRooms when reactors
 * weaken, so PrepareForBattle has to fill that list first. Crew move through
 * SetCharacterCurrentRoom and the lift and teleport queues, and CharacterDie undoes each of those
 * links when a character dies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PixelStarships
{
    /**
     * ShipEntity is a ship in a scene: its grid, rooms, lifts and crew, and in battle its hull, shield and power.
     * Positions inside the ship are relative to its centre: grid cell (column, row) has its top-left corner at
     * ((column - columns / 2) * GRID_WIDTH, (rows / 2 - row) * GRID_WIDTH), row 0 at the top.
     * Hull, shield and room health are in hundredths, as the designs give them; power is in bars.
     */
    public class ShipEntity : GameEntity
    {
        /// <summary>
        /// The ship's data: ids, size in columns and rows, design, characters and items. The Hp
        /// setter writes back into it.
        /// </summary>
        public Ship ship;

        /// <summary>
        /// Null until CreateGrids runs. Indexed as grid[column, row].
        /// </summary>
        public GridMap gridMap;

        /// <summary>
        /// Entities without a room, and rooms in inventory status, may be in this list. Most
        /// lookups below skip them.
        /// </summary>
        public List<RoomEntity> roomEntities = new List<RoomEntity>();

        //The rooms that run on power, in the order of the battle's power panels
        public List<RoomEntity> battleRooms = new List<RoomEntity>();

        /// <summary>
        /// Only the ship's own characters are added here, by AddCharacterToThisShip. LivingCrew and
        /// AlliedCharacterEntities filter this list.
        /// </summary>
        public List<CharacterEntity> characterEntities = new List<CharacterEntity>();

        /// <summary>
        /// Rebuilt from scratch by each BuildLift call.
        /// </summary>
        public List<LiftEntity> lifts = new List<LiftEntity>();

        public List<StickerEntity> stickerEntities = new List<StickerEntity>();

        public List<Command> manualCommands = new List<Command>();

        public GameObject shipExterior;
        public GameObject shipInterior;
        public GameObject innerLayer;
        public GameObject gridLayer;
        public GameObject roomLayer;
        public GameObject characterLayer;
        public GameObject skinLayer;
        public GameObject exteriorSkin;
        public GameObject stickerLayer;
        public GameObject stickerShadowLayer;
        public GameObject clickDetector;
        public GameObject shipUpgradeTimerBarFrame;
        public GameObject shipUpgradeTimerText;

        /// <summary>
        /// Run when the upgrade timer bar is tapped. While it is null, a tap does nothing.
        /// </summary>
        public Action rushUpgradeAction;

        //The power not given to a room
        public int TotalAvailablePower;

        //Detection of the enemy ship less this ship's cloaking: at -3 or less the ship can't be targeted
        public int ExposeValue;

        public double InitialHP { get; set; }

        /// <summary>
        /// Null until Hp is first set. Until then the ship's own stored Hp is read.
        /// </summary>
        private double? _hp;

        /// <summary>
        /// Null until a reactor change is reported. After that it replaces MaxPower in
        /// TotalPowerGenerated. For example, MaxPower 10 and a change of -2 makes it 8.
        /// </summary>
        private int? powerGenerated;

        /// <summary>
        /// Characters registered as androids. LivingCrew leaves them out.
        /// </summary>
        private List<Character> androidCharacters = new List<Character>();

        //The ship is its own ship: its commands (an escape) are the ship's manual commands
        public ShipEntity()
        {
            shipEntity = this;
        }

        public override int Id
        {
            get { return ship.ShipId; }
        }

        public override int OwnerId
        {
            get { return ship.UserId; }
        }

        /// <summary>
        /// The local position inside the parent. The setter keeps the current z, so only x and y
        /// move.
        /// </summary>
        public override Vector2Double Position
        {
            get { return new Vector2Double(transform.localPosition.x, transform.localPosition.y); }
            set { transform.localPosition = new Vector3((float)value.x, (float)value.y, transform.localPosition.z); }
        }

        public Vector2Double MiddlePosition
        {
            get { return Position; }
        }

        /// <summary>
        /// Clamped at 0 from below only. For example, Hp 300 minus 500 damage gives 0, and that
        /// value is also stored on the ship.
        /// </summary>
        public override double Hp
        {
            get { return _hp ?? ship.Hp; }
            set
            {
                _hp = Math.Max(0, value);
                ship.Hp = _hp.Value;
            }
        }

        public override double MaxHp
        {
            get { return ship.ShipDesign.Hp; }
        }

        //Each working shield room holds its capacity in shield points
        public override double MaxShield
        {
            // The capacity is multiplied by 100 because shields count in hundredths. For example,
            // shield rooms of capacity 3 and 5, with the second destroyed (Hp 0), give 300.
            get
            {
                double maxShield = 0;
                foreach (RoomEntity roomEntity in roomEntities.ToArray())
                {
                    if (roomEntity is ShieldRoomEntity && roomEntity.Hp > 0)
                    {
                        maxShield += roomEntity.RoomDesign.Capacity * 100;
                    }
                }
                return maxShield;
            }
        }

        //The bars of power the ship's reactors make when whole
        public int MaxPower
        {
            // Integer division per reactor: 750 gives 7 bars. Reactors in the inventory are
            // excluded by GetRoomEntitiesByType.
            get
            {
                int power = 0;
                foreach (RoomEntity roomEntity in GetRoomEntitiesByType(RoomType.Reactor))
                {
                    power += roomEntity.room.MaxPowerGeneratable / 100;
                }
                return power;
            }
        }

        //The bars of power the reactors make now (less when they are damaged)
        public int TotalPowerGenerated
        {
            get { return powerGenerated ?? MaxPower; }
        }

        public int CloakingValue
        {
            // The bars given to stealth rooms, summed.
            get
            {
                int value = 0;
                foreach (RoomEntity roomEntity in GetRoomEntitiesByType(RoomType.Stealth))
                {
                    value += roomEntity.AssignedPower;
                }
                return value;
            }
        }

        public int DetectValue
        {
            // The bars given to radar rooms, found by their class. The sum includes every
            // RadarRoomEntity in the list.
            get
            {
                int value = 0;
                foreach (RoomEntity roomEntity in roomEntities.ToArray())
                {
                    if (roomEntity is RadarRoomEntity)
                    {
                        value += roomEntity.AssignedPower;
                    }
                }
                return value;
            }
        }

        public bool Cloaking
        {
            // For example, an ExposeValue of -3 or -5 cloaks the ship, while -2 does not.
            get { return ExposeValue <= -3; }
        }

        //The chance (%) a rocket misses the ship, from its working engines
        public float TotalDodge
        {
            // Engines with no health left add nothing. For example, engines of 6 and 4 dodge, with
            // the second destroyed, give 6.
            get
            {
                float dodge = 0;
                foreach (RoomEntity roomEntity in roomEntities.ToArray())
                {
                    EngineRoomEntity engine = roomEntity as EngineRoomEntity;
                    if (engine != null && engine.Hp > 0)
                    {
                        dodge += engine.Dodge;
                    }
                }
                return dodge;
            }
        }

        public List<CharacterEntity> LivingCrew
        {
            // Null, dead and android entries are filtered out on every read.
            get { return characterEntities.FindAll(c => c != null && c.IsAlive && !androidCharacters.Contains(c.Character)); }
        }

        //The crew an alliance lent the ship
        public List<CharacterEntity> AlliedCharacterEntities
        {
            // Compares each character's home ship with this ship. Dead lent crew are still
            // counted.
            get { return characterEntities.FindAll(c => c != null && c.Character.OwnerShipId != ship.ShipId); }
        }

        //The floor cell of the ship's teleport room, where crew leave and come back
        public Grid TeleportPoint
        {
            // The leftmost floor cell (place 0) of the teleport room. It is cached on the room
            // after the first lookup. Null when the ship has no placed teleport room.
            get
            {
                TeleportRoomEntity teleportRoom = TeleportRoom;
                if (teleportRoom == null)
                {
                    return null;
                }
                if (teleportRoom.teleportGrid == null)
                {
                    teleportRoom.teleportGrid = teleportRoom.GetGridByPositionNum(0);
                }
                return teleportRoom.teleportGrid;
            }
        }

        private TeleportRoomEntity TeleportRoom
        {
            // The first teleport room in list order that isn't in the inventory.
            get { return roomEntities.Find(r => r is TeleportRoomEntity && r.room.RoomStatus != RoomStatus.Inventory) as TeleportRoomEntity; }
        }

        #region Grid

        /// <summary>
        /// Builds one cell object per column and row and links each to this ship. The callback runs
        /// only after gridMap is set, so it can use the grid.
        /// </summary>
        public void CreateGrids(Ship.ShipDelegate del)
        {
            int columns = ship.columns;
            int rows = ship.rows;
            Grid[,] grids = new Grid[columns, rows];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    GameObject cell = Instantiate(SingletonManager<ShipManager>.Instance.gridBoxPrefab, gridLayer.transform);
                    cell.name = "Grid" + column + "-" + row;
                    cell.transform.localScale = Vector3.one;
                    // Dividing by 2d keeps halves for odd sizes. For example, with 10 columns and
                    // 6 rows, cell (0, 0) sits at (-5 * GRID_WIDTH, 3 * GRID_WIDTH). With 7
                    // columns, column 0 sits at -3.5 widths.
                    cell.transform.localPosition = new Vector3((float)((column - columns / 2d) * Grid.GRID_WIDTH), (float)((rows / 2d - row) * Grid.GRID_WIDTH), 0);
                    Grid grid = cell.GetComponent<Grid>();
                    if (grid == null)
                    {
                        grid = cell.AddComponent<Grid>();
                    }
                    grid.shipEntity = this;
                    grid.column = column;
                    grid.row = row;
                    // Row-major id. For example, column 3, row 2 on a 10-column ship gives 2 * 10
                    // + 3 = 23.
                    grid.ID = row * columns + column;
                    grids[column, row] = grid;
                }
            }
            gridMap = new GridMap(grids);
            gridMap.shipEntity = this;
            if (del != null)
            {
                del(this);
            }
        }

        /// <summary>
        /// The inverse of the layout in CreateGrids. Points outside the ship are clamped to the
        /// nearest edge cell, so a cell is always returned. For example, on a 10-column ship, x =
        /// 2.5 widths gives floor(7.5) = column 7.
        /// </summary>
        public Grid ConvertPositionToGrid(double x, double y)
        {
            int column = (int)Math.Floor((x + ship.columns * Grid.GRID_WIDTH / 2) / Grid.GRID_WIDTH);
            int row = (int)Math.Floor((ship.rows * Grid.GRID_WIDTH / 2 - y) / Grid.GRID_WIDTH);
            column = Mathf.Clamp(column, 0, ship.columns - 1);
            row = Mathf.Clamp(row, 0, ship.rows - 1);
            return gridMap.grid[column, row];
        }

        public List<Grid> FindingPathFromStart(Grid start, Grid destination)
        {
            // A missing end gives an empty path instead of calling into the map.
            if (start == null || destination == null)
            {
                return new List<Grid>();
            }
            return gridMap.FindPathFromStart(start, destination);
        }

        //The cell the character goes to in a room (on this ship or the other), and whether it has to teleport
        public Grid GetGridForRoomEntry(RoomEntity roomEntity, CharacterEntity characterEntity)
        {
            characterEntity.isTargetingAnotherShip = roomEntity.shipEntity != characterEntity.shipEntity;
            return roomEntity.GetGridByPositionNum(Math.Max(0, roomEntity.GetCharacterPositionFromRoom(characterEntity)));
        }

        /// <summary>
        /// A room covers its design's columns to the right of its column and its rows downward from
        /// its row. For example, a 2x2 room at (4, 1) covers columns 4-5 and rows 1-2. Returns the
        /// first match in list order, or null for a cell outside every placed room.
        /// </summary>
        private RoomEntity GetRoomEntityAtGrid(Grid grid)
        {
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                Room room = roomEntity.room;
                if (room != null && room.RoomStatus != RoomStatus.Inventory
                    && grid.column >= room.Column && grid.column < room.Column + room.RoomDesign.Columns
                    && grid.row >= room.Row && grid.row < room.Row + room.RoomDesign.Rows)
                {
                    return roomEntity;
                }
            }
            return null;
        }

        #endregion

        #region Rooms

        /// <summary>
        /// RoomType.All returns every placed room.
        /// </summary>
        public List<RoomEntity> GetRoomEntitiesByType(RoomType roomType)
        {
            return roomEntities.FindAll(r => r.room != null && r.room.RoomStatus != RoomStatus.Inventory && (roomType == RoomType.All || r.room.RoomType == roomType));
        }

        public RoomEntity GetRoomEntityOnShipByID(int roomId)
        {
            return roomEntities.Find(r => r.room != null && r.room.RoomId == roomId);
        }

        /// <summary>
        /// Only rooms being built, upgraded or under construction count. On equal times the earlier
        /// room in the list is kept, because the comparison is strict.
        /// </summary>
        public RoomEntity GetRoomWithShortestConstructionTime()
        {
            RoomEntity shortest = null;
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                Room room = roomEntity.room;
                if (room != null && (room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading || room.RoomStatus == RoomStatus.UnderConstruction)
                    && (shortest == null || room.ConstructionTimeRemaining < shortest.room.ConstructionTimeRemaining))
                {
                    shortest = roomEntity;
                }
            }
            return shortest;
        }

        /// <summary>
        /// The crafts held by carrier rooms, in room order.
        /// </summary>
        public List<CraftEntity> GetCraftsOnShip()
        {
            List<CraftEntity> crafts = new List<CraftEntity>();
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                CarrierRoomEntity carrier = roomEntity as CarrierRoomEntity;
                if (carrier != null)
                {
                    crafts.AddRange(carrier.crafts);
                }
            }
            return crafts;
        }

        //The missiles or crafts over the ship's capacity once the room (which holds some of them) is removed
        public int CountAmmoRemoved(RoomEntity roomEntity)
        {
            RoomDesign roomDesign = roomEntity.room.RoomDesign;
            int held = 0;
            foreach (Item item in ship.GetAllItemsByType(roomDesign.ManufactureType).ToArray())
            {
                if (item.ItemDesign.Rank == roomDesign.ItemRank)
                {
                    held += item.Quantity;
                }
            }
            int capacityLeft = ship.GetCapacityOfItem(roomDesign.ManufactureType, roomDesign.ItemRank) - roomDesign.ManufactureCapacity;
            return Math.Max(0, held - Math.Max(0, capacityLeft));
        }

        /// <summary>
        /// Takes the excess from matching items in list order. Each item gives up to its quantity
        /// until the excess reaches 0.
        /// </summary>
        public void RemoveExcessAmmo(RoomEntity roomEntity)
        {
            RoomDesign roomDesign = roomEntity.room.RoomDesign;
            int excess = CountAmmoRemoved(roomEntity);
            foreach (Item item in ship.GetAllItemsByType(roomDesign.ManufactureType).ToArray())
            {
                if (excess > 0 && item.ItemDesign.Rank == roomDesign.ItemRank)
                {
                    int removed = Math.Min(excess, item.Quantity);
                    item.Quantity -= removed;
                    excess -= removed;
                }
            }
        }

        #endregion

        #region Lifts

        //One lift car for each shaft of lift rooms stacked in a column; it starts at the shaft's bottom
        public void BuildLift()
        {
            // Old lift cars are destroyed first, so repeated calls never leave two cars on one
            // shaft.
            foreach (LiftEntity lift in lifts.ToArray())
            {
                if (lift != null)
                {
                    Destroy(lift.gameObject);
                }
            }
            lifts.Clear();

            List<RoomEntity> liftRooms = GetRoomEntitiesByType(RoomType.Lift);
            // Sorted by column, then by row, so rooms stacked in one column come out next to each
            // other, top to bottom.
            liftRooms.Sort((a, b) => a.room.Column != b.room.Column ? a.room.Column.CompareTo(b.room.Column) : a.room.Row.CompareTo(b.room.Row));
            List<RoomEntity> shaft = new List<RoomEntity>();
            for (int i = 0; i < liftRooms.Count; i++)
            {
                RoomEntity liftRoom = liftRooms[i];
                shaft.Add(liftRoom);
                RoomEntity next = i + 1 < liftRooms.Count ? liftRooms[i + 1] : null;
                // A shaft ends when the next lift room is in another column or doesn't start right
                // below this one. For example, 1-row lift rooms at rows 0, 1 and 4 of column 3
                // make shafts [0, 1] and [4].
                if (next == null || next.room.Column != liftRoom.room.Column || next.room.Row != liftRoom.room.Row + liftRoom.RoomDesign.Rows)
                {
                    lifts.Add(CreateLift(shaft));
                    shaft = new List<RoomEntity>();
                }
            }
        }

        private LiftEntity CreateLift(List<RoomEntity> shaft)
        {
            // The last room of a shaft has the greatest row. Row 0 is at the top, so this is the
            // bottom room, where the car starts.
            RoomEntity origin = shaft[shaft.Count - 1];
            GameObject liftObject = new GameObject(origin.name + "-Lift", typeof(RectTransform));
            liftObject.transform.SetParent(roomLayer.transform, false);
            liftObject.transform.localScale = Vector3.one;
            liftObject.AddComponent<Image>();
            Singleton<SharedManager>.Instance.SetImageWithUnitySprite(liftObject, ship.ShipDesign.LiftSprite);

            LiftEntity lift = liftObject.AddComponent<LiftEntity>();
            lift.shipEntity = this;
            lift.room = origin.room;
            // The car is known by its bottom room's id, which GridBelongsToLift returns.
            lift.originRoomId = origin.room.RoomId;
            lift.tracks = shaft;
            lift.speed = 1;
            // The car starts on the bottom room's leftmost floor cell.
            lift.Position = new Vector2Double(origin.GetGridByPositionNum(0).Position);
            liftObject.transform.localPosition = new Vector3((float)lift.Position.x, (float)lift.Position.y, 0);
            return lift;
        }

        private LiftEntity GetLiftOfGrid(Grid grid)
        {
            // A null cell gives null, as does a cell no car's tracks contain.
            return grid == null ? null : lifts.Find(l => l.TracksContainsGrid(grid));
        }

        /// <summary>
        /// 0 means the cell belongs to no lift.
        /// </summary>
        public int GridBelongsToLift(Grid grid)
        {
            LiftEntity lift = GetLiftOfGrid(grid);
            return lift != null ? lift.originRoomId : 0;
        }

        /**
         * Whether the character can go on to the next cell: 0 yes (no lift ride, or the lift is with it),
         * -1 it waits for the lift to come, else the id of the character the lift is serving first.
         */
        public int CharacterGettingIntoLiftAtNextGrid(CharacterEntity characterEntity, Grid nextGrid)
        {
            Grid currentGrid = characterEntity.currentGrid;
            if (nextGrid == currentGrid)
            {
                return 0;
            }
            LiftEntity lift = GetLiftOfGrid(nextGrid);
            // A lift is ridden only for a move within one column between two cells of the same
            // car. Any other move gives up the character's place in every lift queue and lets it
            // walk on.
            if (lift == null || currentGrid == null || nextGrid.column != currentGrid.column || GetLiftOfGrid(currentGrid) != lift)
            {
                CharacterReleaseLift(characterEntity);
                return 0;
            }
            // The call registers the character with the car. The car may already be serving
            // someone else first.
            lift.CharacterCalledLift(characterEntity);
            CharacterEntity takingCharacter = lift.TakingCharacter;
            if (takingCharacter != characterEntity)
            {
                return takingCharacter.Character.CharacterId;
            }
            // The character may go once the car is within one step (its speed, plus a small
            // tolerance) of it. For example, with the car at y 40, the character at 40.5 and speed
            // 1, the gap 0.5 gives 0.
            return Math.Abs(lift.Position.y - characterEntity.Position.y) <= lift.speed + 0.0001 ? 0 : -1;
        }

        public void CharacterReleaseLift(CharacterEntity characterEntity)
        {
            // Leaves the queue of every car that holds the character, not just one.
            foreach (LiftEntity lift in lifts.ToArray())
            {
                if (lift.characterQueue.Contains(characterEntity))
                {
                    lift.CharacterLeave(characterEntity);
                }
            }
        }

        //A rider goes at its lift's speed, others walk
        public double GetYSpeedOfCharacterEntity(CharacterEntity characterEntity)
        {
            // A character being carried moves vertically at its car's speed. Anyone else moves at
            // 1.
            foreach (LiftEntity lift in lifts.ToArray())
            {
                if (lift.TakingCharacter == characterEntity)
                {
                    return lift.speed;
                }
            }
            return 1;
        }

        #endregion

        #region Crew

        //Puts the ship's crew in their rooms (the others in the inventory list, when there is one)
        public void InitializeCrew(CharacterManager.CrewButtonClickDelegate del, GameObject inventoryList, PSObject.GenericDelegate completeAction)
        {
            // Characters whose room id is 0 or names no room on this ship go to the inventory list
            // when one is given. Without a list they get no entity. Battle placement differs from
            // the ship view's crew creation. The completion action runs once, after every
            // character.
            bool inBattle = SingletonManager<BattleManager>.Instance.currentBattle != null;
            foreach (Character character in ship.Characters.ToArray())
            {
                RoomEntity roomEntity = character.RoomId != 0 ? GetRoomEntityOnShipByID(character.RoomId) : null;
                if (roomEntity != null)
                {
                    CharacterEntity characterEntity;
                    if (inBattle)
                    {
                        characterEntity = SingletonManager<CharacterManager>.Instance.CreateCharacter(this, roomEntity, character, del);
                        PlaceCharacterForBattle(characterEntity, roomEntity);
                    }
                    else
                    {
                        characterEntity = SingletonManager<CharacterManager>.Instance.CreateCrew(this, roomEntity, character, del).GetComponent<CharacterEntity>();
                    }
                    // Each placed character reports its death to CharacterDie, which clears it
                    // from rooms, lifts and teleport queues.
                    characterEntity.characterDeathDelegate += CharacterDie;
                }
                else if (inventoryList != null)
                {
                    SingletonManager<CharacterManager>.Instance.CreateNonStandardCrew(this, inventoryList, character, del);
                }
            }
            if (completeAction != null)
            {
                completeAction();
            }
        }

        //A crew member stands on its room's floor, ready to fight (as the android rooms ready their androids)
        private void PlaceCharacterForBattle(CharacterEntity characterEntity, RoomEntity roomEntity)
        {
            BattleManager battleManager = SingletonManager<BattleManager>.Instance;
            int userId = SingletonManager<UserManager>.Instance.user.Id;
            // The player's side is the player's own ship, or the attacking ship when the player
            // isn't the defender. For example, when watching a battle between two other players,
            // the attacker counts as the player's side.
            bool playerSide = ship.UserId == userId || (battleManager.defendingShip.UserId != userId && ship == battleManager.attackingShip);

            characterEntity.inBattle = true;
            characterEntity.touchAble = playerSide;
            // The character is reset and its actions arranged before it is placed, so placement
            // isn't overwritten.
            characterEntity.ResetToDefault();
            characterEntity.Character.ArrangeActions();

            // The place is read before the character joins the targeting list. For a newcomer it
            // is the list's count, the next free place, and CharacterTargeting then appends it at
            // exactly that index. A full room gives -1, so place 0 is used.
            Grid grid = roomEntity.GetGridByPositionNum(Math.Max(0, roomEntity.GetCharacterPositionFromRoom(characterEntity)));
            roomEntity.CharacterEnter(characterEntity);
            roomEntity.CharacterTargeting(characterEntity);
            characterEntity.Position = new Vector2Double(grid.Position);
            characterEntity.currentGrid = grid;
            characterEntity.targetGrid = grid;
            characterEntity.CurrentRoom = roomEntity;
            characterEntity.TargetRoom = roomEntity;
            characterEntity.SetCharacterGridPosition();

            characterEntity.SetBarColor(playerSide ? Color.green : Color.red);
            // Enemies get red. Crew lent to this ship get dark green, and the ship's own crew
            // green.
            characterEntity.SetCharacterPartBorderColor(!playerSide ? CharacterPartBorderColor.Red : characterEntity.Character.OwnerShipId != ship.ShipId ? CharacterPartBorderColor.DarkGreen : CharacterPartBorderColor.Green);
            characterEntity.ApplyGroupColor();
            characterEntity.Status = CharacterStatus.Stand;
            // Each fight starts at full health.
            characterEntity.Hp = characterEntity.MaxHp;
            // Stamina is scaled by FrameSize, the same frame count RoomEntity uses for one second
            // of fire.
            characterEntity.Character.Stamina = characterEntity.Character.currentStats.STA * battleManager.FrameSize;
            characterEntity.UpdateUI();
        }

        //The character is now on this ship (its own crew joins the crew list)
        public void AddCharacterToThisShip(CharacterEntity characterEntity)
        {
            // Any character on this ship is parented under its character layer. Only its own crew
            // join characterEntities, so intruders are drawn here but not listed.
            characterEntity.currentShip = this;
            characterEntity.transform.SetParent(characterLayer.transform, false);
            if (characterEntity.shipEntity == this && !characterEntities.Contains(characterEntity))
            {
                characterEntities.Add(characterEntity);
            }
        }

        public void RegisterAndroidCharacter(Character character)
        {
            androidCharacters.Add(character);
        }

        /// <summary>
        /// Undoes the character's links: the room it stands in, the room it targets (freeing its
        /// place), and the lift and teleport queues of the ship it is on, which may be the other
        /// ship.
        /// </summary>
        public void CharacterDie(CharacterEntity characterEntity)
        {
            if (characterEntity.CurrentRoom != null)
            {
                characterEntity.CurrentRoom.CharacterLeave(characterEntity);
            }
            if (characterEntity.TargetRoom != null)
            {
                characterEntity.TargetRoom.CharacterStopTargeting(characterEntity);
            }
            if (characterEntity.currentShip != null)
            {
                characterEntity.currentShip.CharacterReleaseLift(characterEntity);
                characterEntity.currentShip.CharacterReleaseTeleportRoom(characterEntity);
            }
        }

        //The character's cell changed: it is now in the room of that cell
        public void SetCharacterCurrentRoom(CharacterEntity characterEntity)
        {
            // A cell outside every room gives null, and the character keeps its last room. It
            // changes rooms only on entering another room.
            RoomEntity roomEntity = GetRoomEntityAtGrid(characterEntity.currentGrid);
            if (roomEntity != null && roomEntity != characterEntity.CurrentRoom)
            {
                if (characterEntity.CurrentRoom != null)
                {
                    characterEntity.CurrentRoom.CharacterLeave(characterEntity);
                }
                roomEntity.CharacterEnter(characterEntity);
                characterEntity.CurrentRoom = roomEntity;
            }
            // Off lift cells, the character gives up any lift place it still holds.
            if (GridBelongsToLift(characterEntity.currentGrid) == 0)
            {
                CharacterReleaseLift(characterEntity);
            }
        }

        /// <summary>
        /// Moves the character between the rooms' targeting lists. The character's own TargetRoom
        /// isn't set here.
        /// </summary>
        public void CharacterChangeTargetRoom(RoomEntity roomEntity, CharacterEntity characterEntity)
        {
            if (characterEntity.TargetRoom != null)
            {
                characterEntity.TargetRoom.CharacterStopTargeting(characterEntity);
            }
            roomEntity.CharacterTargeting(characterEntity);
        }

        //Every second at its post a character fights the enemies in its room, else damages an enemy room or repairs its own
        public void CharacterDoAction(CharacterEntity characterEntity)
        {
            // Priorities: fight the first living opponent in the room, else drill an enemy room
            // that still works, else repair a damaged own room. In its own room the opponents are
            // the room's enemies; in an enemy room they are the room's defenders.
            RoomEntity roomEntity = characterEntity.CurrentRoom;
            if (roomEntity == null || !characterEntity.IsAlive)
            {
                return;
            }
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            bool ownRoom = characterEntity.OwnerId == roomEntity.OwnerId;
            List<CharacterEntity> opponents = ownRoom ? roomEntity.AllEnemyCharacterEntitiesInRoom : roomEntity.AllFriendlyCharacterEntitiesInRoom;
            if (opponents.Count > 0)
            {
                characterEntity.WieldLaserGun();
                // During frame skipping only the shot's look is skipped. The damage below is still
                // applied, so results are the same.
                if (!SingletonManager<BattleManager>.Instance.frameSkipping)
                {
                    characterEntity.FireWeaponAtTarget(opponents[0]);
                }
                opponents[0].Hp -= sharedManager.ConvertDoubleTo3DigitInt(characterEntity.Character.currentStats.ATK);
            }
            else if (!ownRoom && roomEntity.Hp > 0)
            {
                characterEntity.WieldPowerDrill();
                roomEntity.TakeDamage(sharedManager.ConvertDoubleTo3DigitInt(characterEntity.Character.currentStats.ATK));
                roomEntity.UpdateRoomStatusOverlay();
            }
            else if (ownRoom && roomEntity.Hp < roomEntity.MaxHp)
            {
                characterEntity.WieldExtinguisher();
                roomEntity.RepairRoom(sharedManager.ConvertDoubleTo3DigitInt(characterEntity.Character.currentStats.RPR));
            }
        }

        //At the end of its path to another ship: own crew wait for the teleport, crew on this (enemy) ship are brought back
        public void TeleportCharacter(CharacterEntity characterEntity)
        {
            // Own crew join the teleport queue once. A character from the other ship is sent back
            // by the battle manager, then gets a new path on whichever ship it is now on.
            if (characterEntity.shipEntity == this)
            {
                TeleportRoomEntity teleportRoom = TeleportRoom;
                if (teleportRoom != null && !teleportRoom.characterQueue.Contains(characterEntity))
                {
                    teleportRoom.characterQueue.Add(characterEntity);
                }
            }
            else
            {
                SingletonManager<BattleManager>.Instance.RetrieveToNotShip(this, characterEntity);
                if (characterEntity.currentShip != this)
                {
                    characterEntity.path = characterEntity.currentShip.FindingPathFromStart(characterEntity.currentGrid, characterEntity.targetGrid);
                }
            }
        }

        /// <summary>
        /// A character from the other ship gets a one-cell path, the cell it stands on.
        /// </summary>
        public List<Grid> FindPathToTeleportRoomForCharacter(CharacterEntity characterEntity)
        {
            if (characterEntity.shipEntity == this)
            {
                return FindingPathFromStart(characterEntity.currentGrid, TeleportPoint);
            }
            return new List<Grid> { characterEntity.currentGrid };
        }

        /// <summary>
        /// The character is removed from the queue of every teleport room.
        /// </summary>
        public void CharacterReleaseTeleportRoom(CharacterEntity characterEntity)
        {
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                if (roomEntity is TeleportRoomEntity)
                {
                    roomEntity.CharacterLeaveQueue(characterEntity);
                }
            }
        }

        /// <summary>
        /// The living characters on the given entity's side, summed over all rooms. Characters are
        /// counted only through the rooms' lists.
        /// </summary>
        public override int FriendlyCountWithReference(GameEntity gameEntity)
        {
            int count = 0;
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                count += roomEntity.FriendlyCountWithReference(gameEntity);
            }
            return count;
        }

        public override int EnemyCountWithReference(GameEntity gameEntity)
        {
            int count = 0;
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                count += roomEntity.EnemyCountWithReference(gameEntity);
            }
            return count;
        }

        #endregion

        #region Battle

        //Readies the ship: its powered rooms, full shield, and the rooms take their power
        public void PrepareForBattle()
        {
            // battleRooms is rebuilt in roomEntities order. That order decides which rooms lose
            // power first when reactors weaken.
            battleRooms.Clear();
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                if (roomEntity.room == null || roomEntity.room.RoomStatus == RoomStatus.Inventory)
                {
                    continue;
                }
                if (roomEntity.UsesPower)
                {
                    battleRooms.Add(roomEntity);
                }
                // Each room zeroes its power and then draws from TotalAvailablePower as it stands.
                // This method doesn't set that value, so earlier rooms in the list are served
                // first from whatever it holds.
                roomEntity.PrepareForBattle();
            }
            // The shield is set after the rooms, since MaxShield counts only shield rooms with
            // health.
            shield = MaxShield;
        }

        /// <summary>
        /// Hp stops at 0. The battle manager hears of the ship's destruction only while a battle is
        /// running.
        /// </summary>
        public void TakeDamage(int damage)
        {
            Hp -= damage;
            if (Hp <= 0 && SingletonManager<BattleManager>.Instance.battleRunning)
            {
                SingletonManager<BattleManager>.Instance.ShipDestroyed(this);
            }
        }

        public void ShieldDamage(int damage)
        {
            shield = Math.Max(0, shield - damage);
        }

        public void ProduceAShield()
        {
            // 100 hundredths is one shield point, capped at MaxShield. For example, 450 of 500
            // becomes 500, not 550.
            shield = Math.Min(MaxShield, shield + 100);
        }

        public void CheckShieldStatus()
        {
            // Pulls the shield down when MaxShield drops, for example after a shield room loses
            // all its health.
            shield = Math.Min(shield, MaxShield);
        }

        public void ShieldGeneratorDestroyed()
        {
            shield = Math.Min(shield, MaxShield);
        }

        //A reactor's power changed by change bars: the free power follows; if it is short, rooms give theirs back
        public void ReadjustEnergyReactorAvailablePower(int change)
        {
            // Both the generated and the free power move by the change. If the free power goes
            // below 0, rooms are drained from the end of battleRooms. For example, 10 generated, 1
            // free and a change of -2 give 8 and -1, and the last powered room gives back 1 bar.
            powerGenerated = TotalPowerGenerated + change;
            TotalAvailablePower += change;
            for (int i = battleRooms.Count - 1; i >= 0 && TotalAvailablePower < 0; i--)
            {
                int returned = Math.Min(battleRooms[i].AssignedPower, -TotalAvailablePower);
                battleRooms[i].AssignedPower -= returned;
                TotalAvailablePower += returned;
            }
        }

        //The chance (%) to escape the enemy: half, plus the engines' dodge, 10 more for each level above the enemy
        public int GetEscapeProbability(Ship enemyShip)
        {
            // Levels count 10 each, and dodge is truncated. For example, dodge 12.5 with levels 5
            // against 3 gives 50 + 12 + 20 = 82, clamped to 0-100.
            int levelDifference = ship.ShipDesign.ShipLevel - enemyShip.ShipDesign.ShipLevel;
            return Mathf.Clamp(50 + (int)TotalDodge + levelDifference * 10, 0, 100);
        }

        public void Defeated()
        {
            // The rooms stop first. The destruction animation is skipped while frames are being
            // skipped.
            StopWorking();
            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByKey("ShipDestroy");
                SingletonManager<AnimationManager>.Instance.CreateAnimationObject(animation, "AnimationObject", transform.position, transform.parent, false, true);
            }
        }

        public void ShipShake()
        {
            if (!SingletonManager<BattleManager>.Instance.frameSkipping)
            {
                iTween.ShakePosition(innerLayer, iTween.Hash("amount", new Vector3(3f, 3f, 0f), "time", 0.2f));
            }
        }

        //The ship tries to escape; when it does, it warps away
        public void EscapeShake(bool escaped)
        {
            // The ship always shakes. Only a successful escape fades it out.
            iTween.ShakePosition(innerLayer, iTween.Hash("amount", new Vector3(5f, 5f, 0f), "time", 3f));
            if (escaped)
            {
                Singleton<SharedManager>.Instance.FadePanel(gameObject, 0f, 3.5f, false, 0f, false);
            }
        }

        public override void PassiveStatusCheck()
        {
        }

        public override void RunNextFrame()
        {
            foreach (Command command in commands.ToArray())
            {
                if (command.Frame == SingletonManager<BattleManager>.Instance.currentFrame)
                {
                    RunCommand(command);
                }
            }
            RunActions();
        }

        //The ship's work is done by its rooms and crew, each a battle object of its own
        public override void RunActions()
        {
        }

        public override void SetStunAnimation(bool state)
        {
        }

        //The captain's orders to the whole ship: an escape attempt, tried at the command's frame (as a replay takes it)
        public override void RunCommand(Command command)
        {
            // Only the escape frame is recorded here. The battle manager acts on it.
            if (command.CommandType == BattleCommandType.Escape)
            {
                SingletonManager<BattleManager>.Instance.escapeFrame = command.Frame;
            }
        }

        public override void AICheck()
        {
        }

        public override void StopWorking()
        {
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                roomEntity.StopWorking();
            }
        }

        public override void KeepWorking()
        {
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                roomEntity.KeepWorking();
            }
        }

        #endregion

        #region Look

        //Shows the ship, its hull over the interior or not
        public void ShowShip(bool showExterior, bool animate, float time)
        {
            SharedManager sharedManager = Singleton<SharedManager>.Instance;
            gameObject.SetActive(true);
            // An unanimated show uses time 0, so the fade is immediate.
            sharedManager.FadePanel(gameObject, 1f, animate ? time : 0f, true, 0f, false);
            sharedManager.FadePanel(shipExterior, showExterior ? 1f : 0f, animate ? time : 0f, showExterior, 0f, false);
        }

        public void FlipShip()
        {
            // Negating the x scale mirrors the ship. RoomEntity.PositionInWorld multiplies by this
            // scale, so room world positions mirror with it.
            transform.localScale = new Vector3(-transform.localScale.x, transform.localScale.y, transform.localScale.z);
        }

        public void SetInnerLayerState(bool state)
        {
            // When disabled, the inner layer is half-transparent and lets taps pass through.
            CanvasGroup group = innerLayer.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = innerLayer.AddComponent<CanvasGroup>();
            }
            group.alpha = state ? 1f : 0.5f;
            group.blocksRaycasts = state;
        }

        public void UpdateAllRoomExteriorSkins(Sprite skin)
        {
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                if (roomEntity.exterior != null)
                {
                    Singleton<SharedManager>.Instance.SetImageWithUnitySprite(roomEntity.exterior, skin, false);
                }
            }
        }

        //The thrust lines and particles behind the ship's engines
        public void CreateThrusters()
        {
            Animation animation = SingletonManager<AnimationManager>.Instance.GetAnimationByID(ship.ShipDesign.ThrustLineAnimationId);
            if (animation == null)
            {
                return;
            }
            // A fallback prefab is passed only when the animation has none of its own.
            animation.CreatePrefab(animation.prefab != null ? null : Resources.Load("AnimationObject") as GameObject);
            foreach (RoomEntity roomEntity in roomEntities.ToArray())
            {
                if (!(roomEntity is EngineRoomEntity))
                {
                    continue;
                }
                // Each engine room gets its own thruster, with particles drawn on the exterior.
                ThrusterAnimator thruster = roomEntity.gameObject.AddComponent<ThrusterAnimator>();
                thruster.anim = animation;
                thruster.animationDist = 2;
                thruster.particleSprite = ship.ShipDesign.ThrustParticleSprite;
                thruster.particleLayer = shipExterior;
                thruster.Initialize();
            }
        }

        //Shows the time left of the ship's upgrade; a tap on it offers to rush it
        public void StartShipUpgradeTimer()
        {
            // The trigger is set again on each call.
            Singleton<SharedManager>.Instance.SetEventTrigger(shipUpgradeTimerBarFrame, EventTriggerType.PointerClick, (data) =>
            {
                if (rushUpgradeAction != null)
                {
                    rushUpgradeAction();
                }
            });
            // The running timer is stopped before a new one starts, so two timers never update the
            // text together.
            StopCoroutine("ShipUpgradeTimer");
            StartCoroutine("ShipUpgradeTimer");
        }

        private IEnumerator ShipUpgradeTimer()
        {
            // Updates every second until no upgrade is pending or its time is up. The text and bar
            // are then hidden.
            while (ship.UpgradeShipDesignId != 0 && ship.UpgradeTimeRemaining > 0)
            {
                shipUpgradeTimerText.GetComponent<Text>().text = Singleton<SharedManager>.Instance.ConvertTimeToString((int)ship.UpgradeTimeRemaining, TimeFormat.Suffix, true);
                yield return new WaitForSeconds(1f);
            }
            shipUpgradeTimerText.SetActive(false);
            shipUpgradeTimerBarFrame.SetActive(false);
        }

        #endregion
    }
}
