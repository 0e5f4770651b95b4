using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A craft launched in a battle: the client's own, or the server's state of it in a sync test frame.
    /// </summary>
    [Serializable]
    public class Craft : PSObject
    {
        [XmlAttribute]
        public int CraftId { get; set; }

        [XmlAttribute]
        public double Hp { get; set; }

        [XmlAttribute]
        public double PositionX { get; set; }

        [XmlAttribute]
        public double PositionY { get; set; }

        [XmlAttribute]
        public int Progress { get; set; }

        [XmlAttribute]
        public int ArrivedFrame { get; set; }

        [XmlAttribute]
        public int TargetRoomId { get; set; }

        [XmlIgnore]
        public CraftDesign CraftDesign { get; set; }
    }
}
