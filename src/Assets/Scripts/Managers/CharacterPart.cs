/*
 * Holds one part of a crew design's look as read from its XML attributes, and turns its four
 * sprite ids into sprites on demand. Each sprite property follows the same pattern: on read it
 * asks the SpriteManager singleton for the sprite of its id, caches it in a matching private field
 * and returns the cached one afterwards.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A part of a character design's look (head, body or leg): its sprites standing and in action, each with its border.
    /// </summary>
    [Serializable]
    public class CharacterPart : PSObject
    {
        /// <summary>
        /// One cache for each of the four sprite properties. [NonSerialized] keeps them out of
        /// field-based serialization, so a rebuilt part resolves its sprites again.
        /// </summary>
        [NonSerialized]
        private Sprite _standardSprite;

        [NonSerialized]
        private Sprite _standardBorderSprite;

        [NonSerialized]
        private Sprite _actionSprite;

        [NonSerialized]
        private Sprite _actionBorderSprite;

        [XmlAttribute]
        public int CharacterPartId { get; set; }

        [XmlAttribute]
        public CharacterPartType CharacterPartType { get; set; }

        [XmlAttribute]
        public int StandardSpriteId { get; set; }

        [XmlAttribute]
        public int StandardBorderSpriteId { get; set; }

        [XmlAttribute]
        public int ActionSpriteId { get; set; }

        [XmlAttribute]
        public int ActionBorderSpriteId { get; set; }

        [XmlIgnore]
        public Sprite StandardSprite
        {
            get
            {
                // The field stays null until a lookup succeeds, so a missing sprite is looked up
                // again on every read. A cached sprite stays even if StandardSpriteId changes
                // later. The other three properties work the same way.
                if (_standardSprite == null)
                {
                    _standardSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(StandardSpriteId);
                }

                return _standardSprite;
            }
        }

        [XmlIgnore]
        public Sprite StandardBorderSprite
        {
            get
            {
                if (_standardBorderSprite == null)
                {
                    _standardBorderSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(StandardBorderSpriteId);
                }

                return _standardBorderSprite;
            }
        }

        [XmlIgnore]
        public Sprite ActionSprite
        {
            get
            {
                if (_actionSprite == null)
                {
                    _actionSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ActionSpriteId);
                }

                return _actionSprite;
            }
        }

        [XmlIgnore]
        public Sprite ActionBorderSprite
        {
            get
            {
                if (_actionBorderSprite == null)
                {
                    _actionBorderSprite = SingletonManager<SpriteManager>.Instance.GetSpriteById(ActionBorderSpriteId);
                }

                return _actionBorderSprite;
            }
        }
    }
}
