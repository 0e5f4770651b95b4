/*
 * Holds one room design as read from XML attributes, and turns the ids it carries into objects
 * when they are read. The sprite properties ask the SpriteManager singleton on first use and keep
 * the result in a private field. MissileDesign and UpgradedRoomDesign query the RoomManager
 * singleton on every get instead. The levels of one room are chained through RootRoomDesignId and
 * Level, and UpgradedRoomDesign uses that pair to step one level up.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A kind of room at one level: its size, costs, what it holds, makes or fires, and its sprites. The levels of a room share its RootRoomDesignId.
    /// </summary>
    [Serializable]
    public class RoomDesign : PSObject
    {
        /// <summary>
        /// Caches for the three sprite properties below. They are NonSerialized, so they stay out
        /// of binary serialization and are filled again from their ids after loading.
        /// </summary>
        [NonSerialized]
        private Sprite _logoSprite;

        [NonSerialized]
        private Sprite _constructionSprite;

        [NonSerialized]
        private Sprite _interiorSprite;

        [XmlAttribute]
        public int RoomDesignId { get; set; }

        [XmlAttribute]
        public string RoomName { get; set; }

        [XmlAttribute]
        public string RoomShortName { get; set; }

        [XmlAttribute]
        public string RoomDescription { get; set; }

        [XmlAttribute]
        public RoomType RoomType { get; set; }

        [XmlAttribute]
        public CategoryType CategoryType { get; set; }

        /// <summary>
        /// UpgradedRoomDesign matches on this value together with Level.
        /// </summary>
        [XmlAttribute]
        public int RootRoomDesignId { get; set; }

        [XmlAttribute]
        public int Level { get; set; }

        [XmlAttribute]
        public int Rows { get; set; }

        [XmlAttribute]
        public int Columns { get; set; }

        [XmlAttribute]
        public int MinShipLevel { get; set; }

        [XmlAttribute]
        public int MineralCost { get; set; }

        [XmlAttribute]
        public int GasCost { get; set; }

        [XmlAttribute]
        public int StarbuxCost { get; set; }

        [XmlAttribute]
        public int ConstructionTime { get; set; }

        [XmlAttribute]
        public int Capacity { get; set; }

        [XmlAttribute]
        public int RefillUnitCost { get; set; }

        [XmlAttribute]
        public int DefaultDefenceBonus { get; set; }

        [XmlAttribute]
        public int MaxSystemPower { get; set; }

        [XmlAttribute]
        public int MaxPowerGenerated { get; set; }

        [XmlAttribute]
        public int ReloadTime { get; set; }

        [XmlAttribute]
        public ItemType ManufactureType { get; set; }

        [XmlAttribute]
        public int ManufactureCapacity { get; set; }

        [XmlAttribute]
        public float ManufactureRate { get; set; }

        [XmlAttribute]
        public int ItemRank { get; set; }

        [XmlAttribute]
        public int MissileDesignId { get; set; }

        [XmlAttribute]
        public int ImageSpriteId { get; set; }

        [XmlAttribute]
        public int LogoSpriteId { get; set; }

        [XmlAttribute]
        public int ConstructionSpriteId { get; set; }

        [XmlAttribute]
        public int InteriorSpriteId { get; set; }

        [XmlIgnore]
        public Sprite LogoSprite
        {
            get
            {
                // A null result from GetSpriteById is not cached, so the lookup repeats on each
                // get until a sprite is found. Once a sprite is cached, a later change to
                // LogoSpriteId is not picked up. ConstructionSprite and InteriorSprite work the
                // same way.
                if (_logoSprite == null)
                {
                    _logoSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(LogoSpriteId);
                }

                return _logoSprite;
            }
        }

        [XmlIgnore]
        public Sprite ConstructionSprite
        {
            get
            {
                if (_constructionSprite == null)
                {
                    _constructionSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ConstructionSpriteId);
                }

                return _constructionSprite;
            }
        }

        [XmlIgnore]
        public Sprite InteriorSprite
        {
            get
            {
                if (_interiorSprite == null)
                {
                    _interiorSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(InteriorSpriteId);
                }

                return _interiorSprite;
            }
        }

        [XmlIgnore]
        public MissileDesign MissileDesign
        {
            get
            {
                // Nothing is cached here: each get asks RoomManager again, so a change to
                // MissileDesignId shows on the next read.
                return SingletonManager<RoomManager>.Instance.GetMissileDesignById(MissileDesignId);
            }
        }

        /// <summary>
        /// The design of the next level of this room (same root design), if there is one.
        /// </summary>
        [XmlIgnore]
        public RoomDesign UpgradedRoomDesign
        {
            get
            {
                // A linear scan that returns the first design with the same root one level higher.
                // For example, a level 3 design with root 40 yields the level 4 design with root
                // 40. At the highest level nothing matches, and the property returns null.
                foreach (RoomDesign roomDesign in SingletonManager<RoomManager>.Instance.roomDesignStack.ToArray())
                {
                    if (roomDesign.RootRoomDesignId == RootRoomDesignId && roomDesign.Level == Level + 1)
                    {
                        return roomDesign;
                    }
                }

                return null;
            }
        }
    }
}
