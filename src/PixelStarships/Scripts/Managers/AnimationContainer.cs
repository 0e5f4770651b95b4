using System.Collections.Generic;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's list of Animation items: &lt;Animations&gt;&lt;Animation .../&gt;...&lt;/Animations&gt;.
    /// </summary>
    [XmlRoot("Animations")]
    public class AnimationContainer
    {
        [XmlElement("Animation")]
        public List<Animation> animations = new List<Animation>();

        /// <summary>
        /// Parse XML text.
        /// </summary>
        /// <returns>The container.</returns>
        /// <param name="text">Text.</param>
        public static AnimationContainer LoadFromText(string text)
        {
            var serializer = new XmlSerializer(typeof(AnimationContainer));
            return serializer.Deserialize(new System.IO.StringReader(text)) as AnimationContainer;
        }
    }
}
