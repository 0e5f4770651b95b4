/*
 * One mission event as read from the server's XML attributes, with a time limit, a starbux reward
 * and up to two item rewards, each held as a design id and quantity pair.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A step of a mission: its background, time limit and rewards. Events chain through ParentMissionEventId.
    /// </summary>
    [Serializable]
    public class MissionEvent : PSObject
    {
        [XmlAttribute]
        public int MissionEventId { get; set; }

        [XmlAttribute]
        public string MissionEventName { get; set; }

        [XmlAttribute]
        public int MissionDesignId { get; set; }

        [XmlAttribute]
        public int ParentMissionEventId { get; set; }

        [XmlAttribute]
        public int BackgroundSpriteId { get; set; }

        [XmlAttribute]
        public int TimeLimit { get; set; }

        [XmlAttribute]
        public int StarbuxReward { get; set; }

        /// <summary>
        /// The two reward slots are separate pairs: RewardItemDesignId1 goes with
        /// RewardItemQuantity1, and RewardItemDesignId2 with RewardItemQuantity2.
        /// </summary>
        [XmlAttribute]
        public int RewardItemDesignId1 { get; set; }

        [XmlAttribute]
        public int RewardItemQuantity1 { get; set; }

        [XmlAttribute]
        public int RewardItemDesignId2 { get; set; }

        [XmlAttribute]
        public int RewardItemQuantity2 { get; set; }
    }
}
