using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>A sprite (and its animation, if any) shown in the rooms of a room design.</summary>
    [Serializable]
    public class RoomDesignSprite : PSObject
    {
        [XmlAttribute]
        public int RoomDesignSpriteId { get; set; }

        [XmlAttribute]
        public int RoomDesignId { get; set; }

        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public int AnimationId { get; set; }
    }
}
