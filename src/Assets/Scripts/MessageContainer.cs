using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of Message items: &lt;Messages&gt;&lt;Message .../&gt;...&lt;/Messages&gt;.
    /// </summary>
    [XmlRoot("Messages")]
    public class MessageContainer
    {
        [XmlElement("Message")]
        public List<Message> messages = new List<Message>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static MessageContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(MessageContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as MessageContainer;
        }
    }
}
