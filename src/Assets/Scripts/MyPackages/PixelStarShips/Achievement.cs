/*
 * Holds one player's progress record, read from the server's XML attributes, and looks up its
 * design through AchievementManager on first use, keeping the result for later reads.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A user's progress on one achievement design.
    /// </summary>
    [Serializable]
    public class Achievement : PSObject
    {
        [NonSerialized]
        private AchievementDesign _achievementDesign;

        [XmlAttribute]
        public int AchievementDesignId { get; set; }

        [XmlAttribute]
        public int ProgressValue { get; set; }

        [XmlAttribute]
        public bool Collected { get; set; }

        [XmlIgnore]
        public AchievementDesign AchievementDesign
        {
            get
            {
                // A lookup that returns null is not kept, so each later read asks
                // AchievementManager again until a design with that id is found.
                if (_achievementDesign == null)
                {
                    _achievementDesign = SingletonManager<AchievementManager>.Instance.GetAchievementDesignById(AchievementDesignId);
                }

                return _achievementDesign;
            }
        }
    }
}
