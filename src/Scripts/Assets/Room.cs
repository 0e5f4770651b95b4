using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A room of a ship: its design, place on the grid, state, manufacture queue, modules and AI.
    /// </summary>
    [Serializable]
    public class Room : PSObject
    {
        [NonSerialized]
        private MissileDesign _missileDesign;

        [XmlAttribute]
        public int RoomId { get; set; }

        [XmlAttribute]
        public int ShipId { get; set; }

        [XmlAttribute]
        public int RoomDesignId { get; set; }

        [XmlAttribute]
        public int Row { get; set; }

        [XmlAttribute]
        public int Column { get; set; }

        [XmlAttribute]
        public RoomStatus RoomStatus { get; set; }

        [XmlAttribute]
        public int CapacityUsed { get; set; }

        [XmlAttribute]
        public DateTime ConstructionStartDate { get; set; }

        /// <summary>
        /// The design the room is being upgraded to, if it is.
        /// </summary>
        [XmlAttribute]
        public int UpgradeRoomDesignId { get; set; }

        /// <summary>
        /// The item designs queued for manufacture, comma separated: the first is being made since ManufactureStartDate.
        /// </summary>
        [XmlAttribute]
        public string ManufactureItemDesignIds { get; set; } = string.Empty;

        [XmlAttribute]
        public DateTime ManufactureStartDate { get; set; }

        /// <summary>
        /// The ids of the ship's items (modules) placed in the room, comma separated.
        /// </summary>
        [XmlAttribute("ItemIds")]
        public string ModuleItemIdsString { get; set; } = string.Empty;

        /// <summary>
        /// The room's state in a battle frame, as the server computed it (sync test).
        /// </summary>
        [XmlAttribute]
        public double SystemPower { get; set; }

        [XmlAttribute]
        public int AssignedPower { get; set; }

        [XmlAttribute]
        public double Progress { get; set; }

        [XmlAttribute]
        public double CenterX { get; set; }

        [XmlAttribute]
        public double CenterY { get; set; }

        [XmlAttribute]
        public int TargetRoomId { get; set; }

        [XmlAttribute]
        public int TargetCraftId { get; set; }

        [XmlArray("RoomActions")]
        [XmlArrayItem("RoomAction")]
        public List<RoomAction> RoomActions = new List<RoomAction>();

        [XmlIgnore]
        public Ship ship;

        /// <summary>
        /// A room shown but not really on the ship.
        /// </summary>
        [XmlIgnore]
        public bool fake;

        /// <summary>
        /// The missile item the room fires in a battle.
        /// </summary>
        [XmlIgnore]
        public Item MissileItem { get; set; }

        /// <summary>
        /// The AI's targeting lines: each holds a ConditionType ("CONDITION_DEFINE_STRING") and an ActionType ("ACTION_DEFINE_STRING").
        /// </summary>
        [XmlIgnore]
        public List<Dictionary<string, PSObject>> targetActionList = new List<Dictionary<string, PSObject>>();

        /// <summary>
        /// The AI's lines that choose the room's item, held as targetActionList's.
        /// </summary>
        [XmlIgnore]
        public List<Dictionary<string, PSObject>> setItemActionList = new List<Dictionary<string, PSObject>>();

        [XmlIgnore]
        public RoomDesign RoomDesign
        {
            get
            {
                return SingletonManager<RoomManager>.Instance.GetRoomDesignByID(RoomDesignId);
            }
        }

        [XmlIgnore]
        public RoomDesign upgradeToRoomDesign
        {
            get
            {
                // Zero means no upgrade. The setter stores 0 for null.
                return UpgradeRoomDesignId == 0 ? null : SingletonManager<RoomManager>.Instance.GetRoomDesignByID(UpgradeRoomDesignId);
            }
            set
            {
                UpgradeRoomDesignId = value == null ? 0 : value.RoomDesignId;
            }
        }

        [XmlIgnore]
        public RoomType RoomType
        {
            get
            {
                return RoomDesign.RoomType;
            }
        }

        [XmlIgnore]
        public string RoomName
        {
            get
            {
                return RoomDesign.RoomName;
            }
        }

        [XmlIgnore]
        public int Level
        {
            get
            {
                return RoomDesign.Level;
            }
        }

        [XmlIgnore]
        public int MaxPowerGeneratable
        {
            get
            {
                return RoomDesign.MaxPowerGenerated;
            }
        }

        [XmlIgnore]
        public int TotalDefenceBonus
        {
            get
            {
                return RoomDesign.DefaultDefenceBonus;
            }
        }

        /// <summary>
        /// The missile the room fires: its item's once one is set, else its design's.
        /// </summary>
        [XmlIgnore]
        public MissileDesign MissileDesign
        {
            get
            {
                // The first design found is kept. Setting null makes the next get fall back to the
                // room design's missile, and a null from the design is looked up again on every
                // get.
                if (_missileDesign == null)
                {
                    _missileDesign = RoomDesign.MissileDesign;
                }

                return _missileDesign;
            }
            set
            {
                _missileDesign = value;
            }
        }

        /// <summary>
        /// Seconds left until the room's construction (or upgrade) is done.
        /// </summary>
        [XmlIgnore]
        public double ConstructionTimeRemaining
        {
            get
            {
                // While upgrading, the time counts against the target design's ConstructionTime,
                // otherwise against the room's own. Example: start 10:00:00, ConstructionTime 600,
                // now 10:04:00 gives 360; after 10:10:00 it stays 0.
                RoomDesign constructionDesign = upgradeToRoomDesign ?? RoomDesign;
                return Math.Max(0, (ConstructionStartDate.AddSeconds(constructionDesign.ConstructionTime) - Singleton<SharedManager>.Instance.CurrentTime()).TotalSeconds);
            }
        }

        [XmlIgnore]
        public List<int> ManufactureItemDesignIdQueue
        {
            get
            {
                // Parsed anew on every get. Changing the returned list leaves the room unchanged
                // until it is assigned back. An empty string gives an empty list; an empty entry
                // such as "3,,4" or a trailing comma makes int.Parse throw.
                return string.IsNullOrEmpty(ManufactureItemDesignIds) ? new List<int>() : ManufactureItemDesignIds.Split(',').Select(int.Parse).ToList();
            }
            set
            {
                ManufactureItemDesignIds = string.Join(",", value.Select(id => id.ToString()).ToArray());
            }
        }

        [XmlIgnore]
        public string ManufactureStartDateString
        {
            get
            {
                // The "s" pattern gives yyyy-MM-ddTHH:mm:ss, without time zone or fractions of a
                // second.
                return ManufactureStartDate.ToString("s");
            }
        }

        public int GetManufactureItemCount(int itemDesignId)
        {
            // Counts duplicates: a queue "5,5,7" gives 2 for design 5.
            return ManufactureItemDesignIdQueue.Count(id => id == itemDesignId);
        }

        /// <summary>
        /// The item being made: one of the first queued design.
        /// </summary>
        [XmlIgnore]
        public Item ManufactureItem
        {
            get
            {
                List<int> queue = ManufactureItemDesignIdQueue;
                if (queue.Count == 0)
                {
                    return null;
                }

                // A new Item on every get. It is not in the ship's itemList, and its ItemId is not
                // set.
                Item item = new Item();
                item.ItemDesignId = queue[0];
                item.Quantity = 1;
                item.ShipId = ShipId;
                item.ship = ship;
                return item;
            }
        }

        /// <summary>
        /// Seconds left until the item being made is done.
        /// </summary>
        [XmlIgnore]
        public double ManufactureTimeRemaining
        {
            get
            {
                Item item = ManufactureItem;
                if (item == null)
                {
                    return 0;
                }

                return Math.Max(0, (ManufactureStartDate.AddSeconds(item.ItemDesign.BuildTime) - Singleton<SharedManager>.Instance.CurrentTime()).TotalSeconds);
            }
        }

        /// <summary>
        /// Moves the items whose making is done from the queue to the ship's items; the next one starts when the one before ends.
        /// </summary>
        public void UpdateManufactureQueue()
        {
            List<int> queue = ManufactureItemDesignIdQueue;
            DateTime now = Singleton<SharedManager>.Instance.CurrentTime();
            while (queue.Count > 0)
            {
                ItemDesign itemDesign = SingletonManager<ItemManager>.Instance.GetItemDesignByID(queue[0]);
                DateTime doneDate = ManufactureStartDate.AddSeconds(itemDesign.BuildTime);
                if (doneDate > now)
                {
                    break;
                }

                // A finished item is added to the first ship item of the same design, or to a new
                // item added to itemList when the ship has none. This needs ship to be set.
                Item item = ship.GetItemByItemDesignId(itemDesign.ItemDesignId);
                if (item == null)
                {
                    item = new Item();
                    item.ItemDesignId = itemDesign.ItemDesignId;
                    item.ShipId = ship.ShipId;
                    item.ship = ship;
                    ship.itemList.Add(item);
                }
                item.Quantity += 1;

                queue.RemoveAt(0);
                // Each next item starts when the one before was done, not at the current time, so
                // several items can finish in one call after a long wait. Example: start 10:00:00,
                // queue [A(60s), A(60s), B(120s)], now 10:03:00. Both A finish (10:01, 10:02), the
                // start becomes 10:02:00, and B, due 10:04:00, stays queued.
                ManufactureStartDate = doneDate;
            }
            // The queue getter returns a new list each time, so the shortened queue must be
            // written back here or the finished items would stay queued.
            ManufactureItemDesignIdQueue = queue;
        }

        /// <summary>
        /// The ship's items placed in the room.
        /// </summary>
        [XmlIgnore]
        public List<Item> ModuleItems
        {
            get
            {
                List<Item> items = new List<Item>();
                if (!string.IsNullOrEmpty(ModuleItemIdsString))
                {
                    foreach (int itemId in ModuleItemIdsString.Split(',').Select(int.Parse))
                    {
                        // One entry per id, in the stored order. An id with no item on the ship
                        // adds null (List.Find).
                        items.Add(ship.GetItemById(itemId));
                    }
                }

                return items;
            }
            set
            {
                // Stores the items' ItemId, not their design ids. An empty list gives an empty
                // string.
                ModuleItemIdsString = string.Join(",", value.Select(item => item.ItemId.ToString()).ToArray());
            }
        }

        /// <summary>
        /// Sorts the room's AI lines, in their order, into targeting lines and item lines.
        /// </summary>
        public void ArrangeActions()
        {
            // New lists are made rather than cleared, so code still holding the old lists keeps
            // the old lines.
            targetActionList = new List<Dictionary<string, PSObject>>();
            setItemActionList = new List<Dictionary<string, PSObject>>();
            // OrderBy is stable, so lines with the same RoomActionIndex keep their order in
            // RoomActions. Lines whose action is neither Target nor SetItem go in neither list.
            foreach (RoomAction roomAction in RoomActions.OrderBy(action => action.RoomActionIndex).ToArray())
            {
                Dictionary<string, PSObject> action = new Dictionary<string, PSObject>();
                action.Add("CONDITION_DEFINE_STRING", roomAction.ConditionType);
                action.Add("ACTION_DEFINE_STRING", roomAction.ActionType);
                if (roomAction.ActionType.ActionTypeCategory == ActionTypeCategory.Target)
                {
                    targetActionList.Add(action);
                }
                else if (roomAction.ActionType.ActionTypeCategory == ActionTypeCategory.SetItem)
                {
                    setItemActionList.Add(action);
                }
            }
        }
    }
}
