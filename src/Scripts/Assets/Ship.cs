/*
 * Models one ship as deserialized from XML: its scalar attributes plus its Rooms, Characters,
 * items and Lifts lists, with gameplay figures derived from them on demand. Most derived
 * properties are recomputed from the lists on every get. They send rooms through PlacedRooms to
 * skip those in the inventory and read capacities from each room's RoomDesign. Design, skin and
 * timing data come from the ShipManager, ItemManager and SharedManager singletons. Only the
 * alliance sprite, the paint material and the parsed sticker list are cached, each built on first
 * access; the material and sticker list can be replaced through their setters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace PixelStarships
{
    /// <summary>
    /// A ship: its design, hp, rooms, crew, items, lifts, paint and stickers. &lt;Ship ...&gt;&lt;Rooms&gt;&lt;Room/&gt;&lt;/Rooms&gt;&lt;Characters&gt;...&lt;/Characters&gt;&lt;Items&gt;...&lt;/Items&gt;&lt;Lifts&gt;...&lt;/Lifts&gt;&lt;/Ship&gt;
    /// </summary>
    [Serializable]
    public class Ship : PSObject
    {
        /// <summary>
        /// Lazy caches for the properties below. They are NonSerialized, so they are rebuilt after
        /// loading instead of being stored.
        /// </summary>
        [NonSerialized]
        private Sprite _allianceSprite;

        [NonSerialized]
        private Material _sharedMaterial;

        [NonSerialized]
        private List<Sticker> _usedStickers;

        [XmlAttribute]
        public int ShipId { get; set; }

        [XmlAttribute]
        public int UserId { get; set; }

        [XmlAttribute]
        public int ShipDesignId { get; set; }

        [XmlAttribute]
        public string ShipName { get; set; }

        [XmlAttribute]
        public double Hp { get; set; }

        [XmlAttribute]
        public double Shield { get; set; }

        [XmlAttribute]
        public double CenterX { get; set; }

        [XmlAttribute]
        public double CenterY { get; set; }

        [XmlAttribute]
        public int AllianceId { get; set; }

        [XmlAttribute]
        public string AllianceName { get; set; }

        [XmlAttribute]
        public int AllianceSpriteId { get; set; }

        [XmlAttribute]
        public int SkinItemDesignId { get; set; }

        [XmlAttribute]
        public int UpgradeShipDesignId { get; set; }

        /// <summary>
        /// Read only while UpgradeShipDesignId is nonzero; UpgradeTimeRemaining counts from this
        /// moment.
        /// </summary>
        [XmlAttribute]
        public DateTime UpgradeStartDate { get; set; }

        /// <summary>
        /// ImmunityTimeRemaining measures from this date against SharedManager's current time.
        /// </summary>
        [XmlAttribute]
        public DateTime ImmunityDate { get; set; }

        [XmlAttribute]
        public DateTime UpdateDate { get; set; }

        /// <summary>
        /// The ship's stickers, "itemDesignId@x-y|...".
        /// </summary>
        [XmlAttribute("Stickers")]
        public string StickersString { get; set; }

        /// <summary>
        /// The ship's paint (the shader's _Hue, _Saturation and _Brightness).
        /// </summary>
        [XmlAttribute]
        public float HueValue { get; set; }

        [XmlAttribute]
        public float SaturationValue { get; set; }

        [XmlAttribute]
        public float BrightnessValue { get; set; }

        /// <summary>
        /// Holds both placed rooms and inventory rooms (RoomStatus.Inventory). Code that needs only
        /// placed rooms goes through PlacedRooms.
        /// </summary>
        [XmlArray("Rooms")]
        [XmlArrayItem("Room")]
        public List<Room> Rooms = new List<Room>();

        [XmlArray("Characters")]
        [XmlArrayItem("Character")]
        public List<Character> Characters = new List<Character>();

        /// <summary>
        /// Minerals and gas are ordinary entries in this list, found by their design key through
        /// MineralItem and GasItem.
        /// </summary>
        [XmlArray("Items")]
        [XmlArrayItem("Item")]
        public List<Item> itemList = new List<Item>();

        [XmlArray("Lifts")]
        [XmlArrayItem("Lift")]
        public List<Lift> Lifts = new List<Lift>();

        /// <summary>
        /// The ship's size in grids (set by ShipManager.InitShip).
        /// </summary>
        [XmlIgnore]
        public int columns;

        [XmlIgnore]
        public int rows;

        [XmlIgnore]
        public Sprite AllianceSprite
        {
            get
            {
                // A null sprite is not cached, so the lookup repeats on each get until one is
                // found.
                if (_allianceSprite == null)
                {
                    _allianceSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(AllianceSpriteId);
                }

                return _allianceSprite;
            }
        }

        public delegate void ShipDelegate(ShipEntity shipEntity);

        /// <summary>
        /// The ship itself (for callers that hold a ship where others hold its entity).
        /// </summary>
        [XmlIgnore]
        public Ship ship
        {
            get
            {
                return this;
            }
        }

        [XmlIgnore]
        public ShipDesign ShipDesign
        {
            get
            {
                return SingletonManager<ShipManager>.Instance.GetShipDesignById(ShipDesignId);
            }
        }

        [XmlIgnore]
        public ItemDesign SkinItemDesign
        {
            get
            {
                return SingletonManager<ItemManager>.Instance.GetItemDesignByID(SkinItemDesignId);
            }
        }

        /// <summary>
        /// The paint material of the ship's sprites, made from "HSBMaterial" with the ship's paint.
        /// </summary>
        [XmlIgnore]
        public Material sharedMaterial
        {
            get
            {
                // Built once from a copy of the HSBMaterial asset, so setting the paint floats
                // leaves the loaded asset untouched. Later changes to HueValue, SaturationValue or
                // BrightnessValue are not applied unless the setter clears or replaces the
                // material.
                if (_sharedMaterial == null)
                {
                    _sharedMaterial = new Material(Resources.Load("HSBMaterial", typeof(Material)) as Material);
                    _sharedMaterial.SetFloat("_Hue", HueValue);
                    _sharedMaterial.SetFloat("_Saturation", SaturationValue);
                    _sharedMaterial.SetFloat("_Brightness", BrightnessValue);
                }

                return _sharedMaterial;
            }
            set
            {
                _sharedMaterial = value;
            }
        }

        [XmlIgnore]
        public List<Sticker> UsedStickers
        {
            get
            {
                // StickersString is parsed only once. Assigning null through the setter makes the
                // next get parse it again. A null or empty string gives an empty list.
                if (_usedStickers == null)
                {
                    _usedStickers = new List<Sticker>();
                    if (!string.IsNullOrEmpty(StickersString))
                    {
                        foreach (string stickerString in StickersString.Split('|'))
                        {
                            string[] idAndPosition = stickerString.Split('@');
                            // The search starts at index 1, so a minus sign at the start of x is
                            // not taken as the separator. For "12@-3.5-4" the position part is
                            // "-3.5-4", separator is 4, x is -3.5 and y is 4. For "12@1--2", x is
                            // 1 and y is -2.
                            int separator = idAndPosition[1].IndexOf('-', 1);
                            Sticker sticker = new Sticker();
                            sticker.itemDesignId = int.Parse(idAndPosition[0]);
                            // InvariantCulture keeps '.' as the decimal point whatever the device
                            // locale is.
                            sticker.xPos = float.Parse(idAndPosition[1].Substring(0, separator), CultureInfo.InvariantCulture);
                            sticker.yPos = float.Parse(idAndPosition[1].Substring(separator + 1), CultureInfo.InvariantCulture);
                            _usedStickers.Add(sticker);
                        }
                    }
                }

                return _usedStickers;
            }
            set
            {
                _usedStickers = value;
            }
        }

        /// <summary>
        /// Whether the ship wears the skin or a sticker of this item design.
        /// </summary>
        public bool CheckCosmeticItemIsUsed(int itemDesignId)
        {
            // Matches the skin by design id, or any parsed sticker. Reading UsedStickers here
            // parses StickersString if it has not been parsed yet.
            return SkinItemDesignId == itemDesignId || UsedStickers.Exists(sticker => sticker.itemDesignId == itemDesignId);
        }

        [XmlIgnore]
        public double ImmunityTimeRemaining
        {
            get
            {
                // Clamped at zero: an ImmunityDate 90 seconds ahead gives 90, and one in the past
                // gives 0.
                return Math.Max(0, (ImmunityDate - Singleton<SharedManager>.Instance.CurrentTime()).TotalSeconds);
            }
        }

        /// <summary>
        /// Seconds left of the upgrade to UpgradeShipDesignId (its UpgradeTime from UpgradeStartDate).
        /// </summary>
        [XmlIgnore]
        public double UpgradeTimeRemaining
        {
            get
            {
                // Zero means no upgrade is running.
                if (UpgradeShipDesignId == 0)
                {
                    return 0;
                }

                ShipDesign upgradeShipDesign = SingletonManager<ShipManager>.Instance.GetShipDesignById(UpgradeShipDesignId);
                // Not clamped, so the result goes negative once the upgrade time has passed. For
                // example, an UpgradeTime of 3600 started 600 seconds ago gives 3000.
                return (UpgradeStartDate.AddSeconds(upgradeShipDesign.UpgradeTime) - Singleton<SharedManager>.Instance.CurrentTime()).TotalSeconds;
            }
        }

        public void ArrangeRoomActions()
        {
            // Loops over an array copy of Rooms, so the loop is not affected if ArrangeActions
            // changes the list.
            foreach (Room room in Rooms.ToArray())
            {
                room.ArrangeActions();
            }
        }

        public bool HasRoom(int roomId)
        {
            return GetRoomByRoomId(roomId) != null;
        }

        public Room GetRoomByRoomId(int roomId)
        {
            // Returns the first room with that id, or null if there is none.
            return Rooms.Find(room => room.RoomId == roomId);
        }

        public bool HasCharacter(int characterId)
        {
            return Characters.Exists(character => character.CharacterId == characterId);
        }

        /// <summary>
        /// The rooms placed on the ship (not in the inventory).
        /// </summary>
        private IEnumerable<Room> PlacedRooms
        {
            get
            {
                // A lazy LINQ filter that is re-evaluated against the current Rooms list each time
                // it is enumerated.
                return Rooms.Where(room => room.RoomStatus != RoomStatus.Inventory);
            }
        }

        public bool HasRoomOfType(RoomType roomType)
        {
            // Counts only placed rooms, so a room of this type kept in the inventory does not
            // count.
            return CountPlacedRoomsOfType(roomType) > 0;
        }

        public int CountPlacedRoomsOfType(RoomType roomType)
        {
            return PlacedRooms.Count(room => room.RoomType == roomType);
        }

        [XmlIgnore]
        public int TotalRoomsUnderConstruction
        {
            get
            {
                // Counts every room in Rooms. Inventory rooms carry RoomStatus.Inventory, so they
                // never match Building or Upgrading.
                return Rooms.Count(room => room.RoomStatus == RoomStatus.Building || room.RoomStatus == RoomStatus.Upgrading);
            }
        }

        /// <summary>
        /// What the ship stores of a kind of item: for minerals, gas and equipment the hull's and the active storage
        /// rooms' capacity; for other kinds the active rooms that hold items of that kind and rank.
        /// </summary>
        public int GetCapacityOfItem(ItemType itemType, int rank)
        {
            // The rank argument is ignored for minerals, gas and equipment.
            switch (itemType)
            {
                case ItemType.Mineral:
                    return MineralCapacity;
                case ItemType.Gas:
                    return GasCapacity;
                case ItemType.Equipment:
                    return ItemCapacity;
                default:
                    // Example: two active placed rooms that make this type at this rank, with
                    // Capacity 10 and 15, plus one inactive room of the same kind, give 25.
                    return PlacedRooms.Where(room => room.RoomStatus != RoomStatus.Inactive && room.RoomDesign.ManufactureType == itemType && room.RoomDesign.ItemRank == rank).Sum(room => room.RoomDesign.Capacity);
            }
        }

        private int StorageCapacity(ItemType itemType)
        {
            // Inactive storage rooms and inventory storage rooms add nothing. The hull's own
            // capacity is added by the capacity properties below.
            return PlacedRooms.Where(room => room.RoomStatus != RoomStatus.Inactive && room.RoomType == RoomType.Storage && room.RoomDesign.ManufactureType == itemType).Sum(room => room.RoomDesign.Capacity);
        }

        private int CapacityOf(RoomType roomType)
        {
            // Unlike StorageCapacity, this does not skip inactive rooms.
            return PlacedRooms.Where(room => room.RoomType == roomType).Sum(room => room.RoomDesign.Capacity);
        }

        [XmlIgnore]
        public int MineralCapacity
        {
            get
            {
                // Example: a hull MineralCapacity of 1000 plus two active mineral storage rooms of
                // 500 each gives 2000.
                return ShipDesign.MineralCapacity + StorageCapacity(ItemType.Mineral);
            }
        }

        [XmlIgnore]
        public int GasCapacity
        {
            get
            {
                return ShipDesign.GasCapacity + StorageCapacity(ItemType.Gas);
            }
        }

        [XmlIgnore]
        public int ItemCapacity
        {
            get
            {
                return ShipDesign.EquipmentCapacity + StorageCapacity(ItemType.Equipment);
            }
        }

        /// <summary>
        /// The crew the bedrooms sleep.
        /// </summary>
        [XmlIgnore]
        public int CrewCapacity
        {
            get
            {
                return CapacityOf(RoomType.Bedroom);
            }
        }

        /// <summary>
        /// The AI lines a character or room may have: the command rooms' capacity.
        /// </summary>
        [XmlIgnore]
        public int MaximumAICommands
        {
            get
            {
                return CapacityOf(RoomType.Command);
            }
        }

        /// <summary>
        /// The crew placed in the ship's rooms.
        /// </summary>
        [XmlIgnore]
        public int TotalCrewInShip
        {
            get
            {
                // A RoomId of 0 counts as a character not placed in any room.
                return Characters.Count(character => character.RoomId != 0);
            }
        }

        /// <summary>
        /// The equipment stored (what ItemCapacity limits).
        /// </summary>
        [XmlIgnore]
        public int TotalItems
        {
            get
            {
                // Only Equipment items count; minerals, gas and other types are left out.
                return GetAllItemsByType(ItemType.Equipment).Sum(item => item.Quantity);
            }
        }

        [XmlIgnore]
        public Item MineralItem
        {
            get
            {
                return GetItemByKey("Mineral");
            }
        }

        [XmlIgnore]
        public Item GasItem
        {
            get
            {
                return GetItemByKey("Gas");
            }
        }

        /// <summary>
        /// The minerals of the ship: the quantity of its mineral item.
        /// </summary>
        [XmlIgnore]
        public int TotalMinerals
        {
            get
            {
                // Each read of MineralItem repeats the search of the list by key.
                return MineralItem == null ? 0 : MineralItem.Quantity;
            }
            set
            {
                // With no mineral item in the list, the assignment is dropped without an error;
                // TotalGas does the same.
                if (MineralItem != null)
                {
                    MineralItem.Quantity = value;
                }
            }
        }

        [XmlIgnore]
        public int TotalGas
        {
            get
            {
                return GasItem == null ? 0 : GasItem.Quantity;
            }
            set
            {
                if (GasItem != null)
                {
                    GasItem.Quantity = value;
                }
            }
        }

        public Item GetItemById(int itemId)
        {
            return itemList.Find(item => item.ItemId == itemId);
        }

        public Item GetItemByItemDesignId(int itemDesignId)
        {
            return itemList.Find(item => item.ItemDesignId == itemDesignId);
        }

        public Item GetItemByKey(string itemDesignKey)
        {
            // Reads each item's ItemDesign in turn and returns the first match, or null.
            return itemList.Find(item => item.ItemDesign.ItemDesignKey == itemDesignKey);
        }

        public Item GetCraftItemByCraftDesignId(int craftDesignId)
        {
            return itemList.Find(item => item.ItemDesign.CraftDesignId == craftDesignId);
        }

        public Item GetMissileItemByMissileDesignId(int missileDesignId)
        {
            return itemList.Find(item => item.ItemDesign.MissileDesignId == missileDesignId);
        }

        public List<Item> GetAllItemsByType(ItemType itemType)
        {
            // Returns a new list, which is empty when nothing matches.
            return itemList.FindAll(item => item.ItemDesign.ItemType == itemType);
        }

        public List<Item> GetAllItemsBySubType(ItemSubType itemSubType)
        {
            return itemList.FindAll(item => item.ItemDesign.ItemSubType == itemSubType);
        }

        /// <summary>
        /// How many of the item's design the ship's characters wear.
        /// </summary>
        public int GetTotalNumberOfItemsOfTypeEquippedOnCharacters(Item item)
        {
            // Matches by design id, so every equipped copy of the same design counts, not only the
            // given item.
            return Characters.Sum(character => character.EquippedItems.Count(equippedItem => equippedItem.ItemDesignId == item.ItemDesignId));
        }

        /// <summary>
        /// The space that the items queued in the rooms making this design's kind and rank take.
        /// </summary>
        public int GetTotalItemsQueuedByRoomDesign(RoomDesign roomDesign)
        {
            int total = 0;
            foreach (Room room in PlacedRooms.ToArray())
            {
                if (room.RoomDesign.ManufactureType == roomDesign.ManufactureType && room.RoomDesign.ItemRank == roomDesign.ItemRank)
                {
                    // Each queued id adds its design's ItemSpace, so a design queued twice counts
                    // twice. For example, queues holding designs of space 2, 2 and 3 give 7.
                    // Inactive placed rooms are included.
                    foreach (int itemDesignId in room.ManufactureItemDesignIdQueue)
                    {
                        total += SingletonManager<ItemManager>.Instance.GetItemDesignByID(itemDesignId).ItemSpace;
                    }
                }
            }

            return total;
        }
    }
}
