using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A missile in flight as the server's battle simulation records it (sync test frames).
    /// </summary>
    [Serializable]
    public class Missile : PSObject
    {
        [XmlAttribute]
        public int MissileId { get; set; }

        [XmlAttribute]
        public int TargetRoomId { get; set; }

        [XmlAttribute]
        public double PositionX { get; set; }

        [XmlAttribute]
        public double PositionY { get; set; }
    }
}
