/*
 * One mission design read from the server's XML attributes: ship level bounds, a required mission
 * id, a daily attempt limit and an end date. canAttempt is a public field kept out of the XML by
 * XmlIgnore, so the serializer never sets it and it stays false until other code does.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class MissionDesign : PSObject
    {
        [XmlAttribute]
        public int MissionDesignId { get; set; }

        [XmlAttribute]
        public string MissionTitle { get; set; }

        [XmlAttribute]
        public int BackgroundSpriteId { get; set; }

        [XmlAttribute]
        public int MinShipLevel { get; set; }

        [XmlAttribute]
        public int MaxShipLevel { get; set; }

        [XmlAttribute]
        public int RequiredMissionDesignId { get; set; }

        [XmlAttribute]
        public bool IsSinglePlay { get; set; }

        [XmlAttribute]
        public int MaxAttemptsPerDay { get; set; }

        [XmlAttribute]
        public int AvailableEveryXDays { get; set; }

        [XmlAttribute]
        public DateTime AvailableTo { get; set; }

        /// <summary>
        /// Only available in client: whether the player may still play it today.
        /// </summary>
        [XmlIgnore]
        public bool canAttempt;
    }
}
