using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of Achievement items: &lt;Achievements&gt;&lt;Achievement .../&gt;...&lt;/Achievements&gt;.
    /// </summary>
    [XmlRoot("Achievements")]
    public class AchievementContainer
    {
        [XmlElement("Achievement")]
        public List<Achievement> achievements = new List<Achievement>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static AchievementContainer LoadFromText(string text)
        {
            // Each Achievement element becomes one list entry, and an empty root gives an empty
            // list. Malformed XML makes Deserialize throw InvalidOperationException.
            var serializer = new XmlSerializer(typeof(AchievementContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as AchievementContainer;
        }
    }
}
