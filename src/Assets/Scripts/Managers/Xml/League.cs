/*
 * One league row from the server's XML: its trophy bounds, mineral and gas rewards and sprite ids,
 * with the logo sprite fetched from the sprite manager on first read and then kept.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class League : PSObject
    {
        [NonSerialized]
        private Sprite _logoSprite;

        [XmlAttribute]
        public string LeagueName { get; set; }

        [XmlAttribute]
        public int MinTrophy { get; set; }

        [XmlAttribute]
        public int MaxTrophy { get; set; }

        [XmlAttribute]
        public int MineralReward { get; set; }

        [XmlAttribute]
        public int GasReward { get; set; }

        [XmlAttribute]
        public int BackgroundSpriteId { get; set; }

        [XmlAttribute]
        public int LogoSpriteId { get; set; }

        [XmlIgnore]
        public Sprite LogoSprite
        {
            get
            {
                // A null result is not stored, so the lookup repeats on each read until the sprite
                // manager returns a sprite.
                if (_logoSprite == null)
                {
                    _logoSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(LogoSpriteId);
                }

                return _logoSprite;
            }
        }
    }
}
