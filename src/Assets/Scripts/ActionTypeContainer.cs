/*
 * Turns an ActionTypes XML document into a list, each ActionType child element becoming one
 * object.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Data container for the ActionTypes list the server sends.
    /// </summary>
    [XmlRoot("ActionTypes")]
    public class ActionTypeContainer
    {
        [XmlElement("ActionType")]
        public List<ActionType> actionTypes = new List<ActionType>();

        public static ActionTypeContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(ActionTypeContainer));
            // Malformed XML makes Deserialize throw InvalidOperationException instead of returning
            // null.
            return serializer.Deserialize(new System.IO.StringReader(text)) as ActionTypeContainer;
        }
    }
}
