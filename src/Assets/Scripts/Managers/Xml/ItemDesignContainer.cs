using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of ItemDesign items: &lt;ItemDesigns&gt;&lt;ItemDesign .../&gt;...&lt;/ItemDesigns&gt;.
    /// </summary>
    [XmlRoot("ItemDesigns")]
    public class ItemDesignContainer
    {
        [XmlElement("ItemDesign")]
        public List<ItemDesign> itemDesigns = new List<ItemDesign>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static ItemDesignContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(ItemDesignContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as ItemDesignContainer;
        }
    }
}
