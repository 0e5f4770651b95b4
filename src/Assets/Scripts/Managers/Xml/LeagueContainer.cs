using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of League items: &lt;Leagues&gt;&lt;League .../&gt;...&lt;/Leagues&gt;.
    /// </summary>
    [XmlRoot("Leagues")]
    public class LeagueContainer
    {
        [XmlElement("League")]
        public List<League> leagues = new List<League>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static LeagueContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(LeagueContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as LeagueContainer;
        }
    }
}
