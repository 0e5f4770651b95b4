using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of CharacterDesign items: &lt;CharacterDesigns&gt;&lt;CharacterDesign .../&gt;...&lt;/CharacterDesigns&gt;.
    /// </summary>
    [XmlRoot("CharacterDesigns")]
    public class CharacterDesignContainer
    {
        [XmlElement("CharacterDesign")]
        public List<CharacterDesign> characterDesigns = new List<CharacterDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static CharacterDesignContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(CharacterDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as CharacterDesignContainer;
        }
    }
}
