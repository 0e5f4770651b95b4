using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of TrainingDesign items: &lt;TrainingDesigns&gt;&lt;TrainingDesign .../&gt;...&lt;/TrainingDesigns&gt;.
    /// </summary>
    [XmlRoot("TrainingDesigns")]
    public class TrainingDesignContainer
    {
        [XmlElement("TrainingDesign")]
        public List<TrainingDesign> trainingDesigns = new List<TrainingDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static TrainingDesignContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(TrainingDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as TrainingDesignContainer;
        }
    }
}
