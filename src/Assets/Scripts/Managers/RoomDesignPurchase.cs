using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>How many rooms of a room design a ship may hold from a ship level on.</summary>
    [Serializable]
    public class RoomDesignPurchase : PSObject
    {
        [XmlAttribute]
        public int RoomDesignPurchaseId { get; set; }

        [XmlAttribute]
        public int RoomDesignId { get; set; }

        [XmlAttribute]
        public int Level { get; set; }

        [XmlAttribute]
        public int Quantity { get; set; }
    }
}
