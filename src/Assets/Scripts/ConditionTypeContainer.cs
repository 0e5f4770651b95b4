/*
 * Parses the server's ConditionTypes XML into a list, with one ConditionType per ConditionType
 * child, in document order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Data container for the ConditionTypes list the server sends.
    /// </summary>
    [XmlRoot("ConditionTypes")]
    public class ConditionTypeContainer
    {
        [XmlElement("ConditionType")]
        public List<ConditionType> conditionTypes = new List<ConditionType>();

        /// <summary>
        /// Malformed XML or an unknown enum name makes Deserialize throw InvalidOperationException.
        /// </summary>
        public static ConditionTypeContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(ConditionTypeContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as ConditionTypeContainer;
        }
    }
}
