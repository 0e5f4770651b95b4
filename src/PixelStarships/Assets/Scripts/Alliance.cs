/*
 * An alliance record serialized as XML, each property an attribute of the same name: its id, name,
 * description and country code, badge sprite, joining rules (minimum trophies, whether approval is
 * needed) and standing (member count, trophies, ranking).
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class Alliance : PSObject
    {
        [XmlAttribute]
        public int AllianceId { get; set; }

        [XmlAttribute]
        public string AllianceName { get; set; }

        [XmlAttribute]
        public string AllianceDescription { get; set; }

        [XmlAttribute]
        public string AllianceCountryCode { get; set; }

        [XmlAttribute]
        public int AllianceSpriteId { get; set; }

        [XmlAttribute]
        public int AllianceShipUserId { get; set; }

        [XmlAttribute]
        public int MinTrophyRequired { get; set; }

        [XmlAttribute]
        public bool RequiresApproval { get; set; }

        [XmlAttribute]
        public int NumberOfMembers { get; set; }

        [XmlAttribute]
        public int Trophy { get; set; }

        [XmlAttribute]
        public int Ranking { get; set; }
    }
}
