/*
 * Holds one ship design as read from XML attributes, and turns its sprite ids into sprites when
 * they are read. Each sprite property asks the SpriteManager singleton the first time it is read
 * and keeps a non-null result in its own private field, so later reads skip the lookup. Ship looks
 * a design up by ShipDesignId and reads its storage capacities. It also reads UpgradeTime from the
 * design it is upgrading to.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A kind of ship (a hull of a level and a race): its sprites, hp and cost.
    /// </summary>
    [Serializable]
    public class ShipDesign : PSObject
    {
        /// <summary>
        /// Sprite caches, one for each sprite id below. They are NonSerialized and have no
        /// XmlAttribute, so none of them is written out, and each is rebuilt from its id after
        /// loading.
        /// </summary>
        [NonSerialized]
        private Sprite _exteriorSprite;

        [NonSerialized]
        private Sprite _interiorSprite;

        [NonSerialized]
        private Sprite _logoSprite;

        [NonSerialized]
        private Sprite _miniShipSprite;

        [NonSerialized]
        private Sprite _roomFrameSprite;

        [NonSerialized]
        private Sprite _doorFrameLeftSprite;

        [NonSerialized]
        private Sprite _doorFrameRightSprite;

        [NonSerialized]
        private Sprite _liftSprite;

        [NonSerialized]
        private Sprite _thrustParticleSprite;

        /// <summary>
        /// The key that Ship.ShipDesignId and Ship.UpgradeShipDesignId are resolved against through
        /// ShipManager.GetShipDesignById.
        /// </summary>
        [XmlAttribute]
        public int ShipDesignId { get; set; }

        [XmlAttribute]
        public string ShipDesignName { get; set; }

        [XmlAttribute]
        public int ShipLevel { get; set; }

        [XmlAttribute]
        public ShipType ShipType { get; set; }

        [XmlAttribute]
        public int RaceId { get; set; }

        [XmlAttribute]
        public bool AllowInteracial { get; set; }

        [XmlAttribute]
        public int Rows { get; set; }

        [XmlAttribute]
        public int Columns { get; set; }

        [XmlAttribute]
        public int Hp { get; set; }

        [XmlAttribute]
        public int RepairTime { get; set; }

        /// <summary>
        /// Seconds that upgrading to this design takes.
        /// </summary>
        [XmlAttribute]
        public int UpgradeTime { get; set; }

        [XmlAttribute]
        public int MineralCost { get; set; }

        /// <summary>
        /// What the hull itself stores, besides its storage rooms.
        /// </summary>
        [XmlAttribute]
        public int MineralCapacity { get; set; }

        /// <summary>
        /// Ship.GasCapacity adds the active gas storage rooms to this value. Ship.ItemCapacity
        /// extends EquipmentCapacity the same way.
        /// </summary>
        [XmlAttribute]
        public int GasCapacity { get; set; }

        [XmlAttribute]
        public int EquipmentCapacity { get; set; }

        [XmlAttribute]
        public int RequiredResearchDesignId { get; set; }

        [XmlAttribute]
        public int ThrustLineAnimationId { get; set; }

        [XmlAttribute]
        public int ExteriorSpriteId { get; set; }

        [XmlAttribute]
        public int InteriorSpriteId { get; set; }

        [XmlAttribute]
        public int LogoSpriteId { get; set; }

        [XmlAttribute]
        public int MiniShipSpriteId { get; set; }

        [XmlAttribute]
        public int RoomFrameSpriteId { get; set; }

        [XmlAttribute]
        public int DoorFrameLeftSpriteId { get; set; }

        [XmlAttribute]
        public int DoorFrameRightSpriteId { get; set; }

        [XmlAttribute]
        public int LiftSpriteId { get; set; }

        [XmlAttribute]
        public int ThrustParticleSpriteId { get; set; }

        [XmlIgnore]
        public Sprite ExteriorSprite
        {
            get
            {
                // A null result is not cached, so a missing sprite is looked up again on every
                // read. The other eight sprite properties below behave the same way.
                if (_exteriorSprite == null)
                {
                    // The cache is checked only for null, so once a sprite is stored, a later
                    // change to ExteriorSpriteId is not picked up.
                    _exteriorSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ExteriorSpriteId);
                }

                return _exteriorSprite;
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
        public Sprite LogoSprite
        {
            get
            {
                if (_logoSprite == null)
                {
                    _logoSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(LogoSpriteId);
                }

                return _logoSprite;
            }
        }

        [XmlIgnore]
        public Sprite MiniShipSprite
        {
            get
            {
                if (_miniShipSprite == null)
                {
                    _miniShipSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(MiniShipSpriteId);
                }

                return _miniShipSprite;
            }
        }

        [XmlIgnore]
        public Sprite RoomFrameSprite
        {
            get
            {
                if (_roomFrameSprite == null)
                {
                    _roomFrameSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(RoomFrameSpriteId);
                }

                return _roomFrameSprite;
            }
        }

        [XmlIgnore]
        public Sprite DoorFrameLeftSprite
        {
            get
            {
                if (_doorFrameLeftSprite == null)
                {
                    // The left and right door frames have separate ids and separate caches;
                    // neither one is derived from the other.
                    _doorFrameLeftSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(DoorFrameLeftSpriteId);
                }

                return _doorFrameLeftSprite;
            }
        }

        [XmlIgnore]
        public Sprite DoorFrameRightSprite
        {
            get
            {
                if (_doorFrameRightSprite == null)
                {
                    _doorFrameRightSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(DoorFrameRightSpriteId);
                }

                return _doorFrameRightSprite;
            }
        }

        [XmlIgnore]
        public Sprite LiftSprite
        {
            get
            {
                if (_liftSprite == null)
                {
                    _liftSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(LiftSpriteId);
                }

                return _liftSprite;
            }
        }

        [XmlIgnore]
        public Sprite ThrustParticleSprite
        {
            get
            {
                if (_thrustParticleSprite == null)
                {
                    _thrustParticleSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ThrustParticleSpriteId);
                }

                return _thrustParticleSprite;
            }
        }
    }
}
