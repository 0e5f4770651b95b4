using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of MissionDesign items: &lt;MissionDesigns&gt;&lt;MissionDesign .../&gt;...&lt;/MissionDesigns&gt;.
    /// </summary>
    [XmlRoot("MissionDesigns")]
    public class MissionDesignContainer
    {
        [XmlElement("MissionDesign")]
        public List<MissionDesign> missionDesigns = new List<MissionDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static MissionDesignContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(MissionDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as MissionDesignContainer;
        }
    }
}
