using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of AchievementDesign items: &lt;AchievementDesigns&gt;&lt;AchievementDesign .../&gt;...&lt;/AchievementDesigns&gt;.
    /// </summary>
    [XmlRoot("AchievementDesigns")]
    public class AchievementDesignContainer
    {
        [XmlElement("AchievementDesign")]
        public List<AchievementDesign> achievementDesigns = new List<AchievementDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static AchievementDesignContainer LoadFromText(string text)
        {
            // Each AchievementDesign element becomes one list entry, and an empty root gives an
            // empty list. Malformed XML makes Deserialize throw InvalidOperationException.
            var serializer = new XmlSerializer(typeof(AchievementDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as AchievementDesignContainer;
        }
    }
}
