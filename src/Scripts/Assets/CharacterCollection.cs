using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Data container for all non default Character assets needed in the project. Instance in other container for global/local use.
    /// </summary>
    [XmlRoot("Characters")]
    public class CharacterCollection
	{
        /// <summary>
        /// Each Character element sits directly under the root, with no wrapper element.
        /// </summary>
        [XmlElement("Character")]
        public List<Character> characters = new List<Character>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The from text.</returns>
        /// <param name="text">Text.</param>
        public static CharacterCollection LoadFromText(string text)
        {
            // Malformed XML throws rather than returning an empty collection.
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(CharacterCollection));
            return serializer.Deserialize(new System.IO.StringReader(text)) as CharacterCollection;
        }
    }
}
