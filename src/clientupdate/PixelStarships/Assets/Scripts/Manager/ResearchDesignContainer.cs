using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of ResearchDesign items: &lt;ResearchDesigns&gt;&lt;ResearchDesign .../&gt;...&lt;/ResearchDesigns&gt;.
    /// </summary>
    [XmlRoot("ResearchDesigns")]
    public class ResearchDesignContainer
    {
        [XmlElement("ResearchDesign")]
        public List<ResearchDesign> researchDesigns = new List<ResearchDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static ResearchDesignContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(ResearchDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as ResearchDesignContainer;
        }
    }
}
