/*
 * Turns the XML text from the server into a list of Background records. The root element must be
 * Backgrounds, and each Background child becomes one entry.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The backgrounds the server lists (BackgroundService/ListBackgrounds).
    /// </summary>
    [XmlRoot("Backgrounds")]
    public class BackgroundContainer
    {
        [XmlElement("Background")]
        public List<Background> backgrounds = new List<Background>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        public static BackgroundContainer LoadFromText(string text)
        {
            // A new serializer is built on every call. Malformed text makes Deserialize throw.
            var serializer = new XmlSerializer(typeof(BackgroundContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as BackgroundContainer;
        }
    }
}
