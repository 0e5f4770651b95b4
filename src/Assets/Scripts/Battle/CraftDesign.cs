/*
 * Carries one craft design read from XML attributes and resolves two linked objects on first use:
 * its sprite from SpriteId through SpriteManager, and its missile design from MissileDesignId
 * through RoomManager.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class CraftDesign : PSObject
    {
        /// <summary>
        /// Both caches are private and NonSerialized, so they are never written out and are filled
        /// again after each load.
        /// </summary>
        [NonSerialized]
        private Sprite _sprite;

        [NonSerialized]
        private MissileDesign _missileDesign;

        [XmlAttribute]
        public int CraftDesignId { get; set; }

        [XmlAttribute]
        public string CraftName { get; set; }

        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public int Hp { get; set; }

        [XmlAttribute]
        public double FlightSpeed { get; set; }

        [XmlAttribute]
        public int Reload { get; set; }

        [XmlAttribute]
        public int Volley { get; set; }

        [XmlAttribute]
        public int VolleyDelay { get; set; }

        [XmlAttribute]
        public int MissileDesignId { get; set; }

        [XmlIgnore]
        public Sprite Sprite
        {
            get
            {
                if (_sprite == null)
                {
                    _sprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(SpriteId);
                }

                return _sprite;
            }
        }

        /// <summary>
        /// Cached like Sprite: a null lookup is retried on every read, and a MissileDesignId
        /// changed after the first successful read is ignored.
        /// </summary>
        [XmlIgnore]
        public MissileDesign MissileDesign
        {
            get
            {
                if (_missileDesign == null)
                {
                    _missileDesign = SingletonManager<RoomManager>.Instance.GetMissileDesignById(MissileDesignId);
                }

                return _missileDesign;
            }
        }
    }
}
