/*
 * Describes one achievement as the server's XML gives it; XmlSerializer fills every property from
 * the attribute that has the same name.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class AchievementDesign : PSObject
    {
        [XmlAttribute]
        public int AchievementDesignId { get; set; }

        [XmlAttribute]
        public string AchievementTitle { get; set; }

        [XmlAttribute]
        public int AchievementGoal { get; set; }

        [XmlAttribute]
        public int OrderIndex { get; set; }

        [XmlAttribute]
        public bool IsHidden { get; set; }

        /// <summary>
        /// XmlSerializer reads this attribute by enum member name, and AchievementGuideType defines
        /// only Type.
        /// </summary>
        [XmlAttribute]
        public AchievementGuideType GuideType { get; set; }

        [XmlAttribute]
        public int ParentAchievementDesignId { get; set; }

        [XmlAttribute]
        public int RootAchievementDesignId { get; set; }
    }
}
