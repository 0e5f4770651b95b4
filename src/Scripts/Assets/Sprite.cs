using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's description of a sprite: a rectangle of an image file. unitySprite holds the engine sprite once it is made.
    /// </summary>
    [Serializable]
    public class Sprite : PSObject
    {
        [XmlAttribute]
        public int SpriteId { get; set; }

        [XmlAttribute]
        public string SpriteKey { get; set; }

        [XmlAttribute]
        public int ImageFileId { get; set; }

        [XmlAttribute]
        public int X { get; set; }

        [XmlAttribute]
        public int Y { get; set; }

        [XmlAttribute]
        public int Width { get; set; }

        [XmlAttribute]
        public int Height { get; set; }

        /// <summary>
        /// XmlIgnore keeps it out of the XML, so a freshly deserialized Sprite has none until one
        /// is assigned.
        /// </summary>
        [XmlIgnore]
        public UnityEngine.Sprite unitySprite;
    }
}
