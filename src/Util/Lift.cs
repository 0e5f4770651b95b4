using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A lift's state in a battle frame as the server computed it (read from the sync test's Ship XML).
    /// </summary>
    [Serializable]
    public class Lift : PSObject
    {
        [XmlAttribute]
        public int OriginRoomId { get; set; }

        [XmlAttribute]
        public double Speed { get; set; }

        [XmlAttribute]
        public int XInGrid { get; set; }

        [XmlAttribute]
        public int YInGrid { get; set; }

        [XmlAttribute]
        public double XInPixels { get; set; }

        [XmlAttribute]
        public double YInPixels { get; set; }
    }
}
