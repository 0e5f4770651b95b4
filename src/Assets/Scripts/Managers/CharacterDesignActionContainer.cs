/*
 * Turns the server's CharacterDesignActions XML into a list of CharacterDesignAction rows, one for
 * each child element directly under the root.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Data container for the CharacterDesignActions list the server sends.
    /// </summary>
    [XmlRoot("CharacterDesignActions")]
    public class CharacterDesignActionContainer
    {
        [XmlElement("CharacterDesignAction")]
        public List<CharacterDesignAction> characterDesignActions = new List<CharacterDesignAction>();

        public static CharacterDesignActionContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(CharacterDesignActionContainer));
            // A different root element or unparsable text makes Deserialize throw rather than
            // return null.
            return serializer.Deserialize(new System.IO.StringReader(text)) as CharacterDesignActionContainer;
        }
    }
}
