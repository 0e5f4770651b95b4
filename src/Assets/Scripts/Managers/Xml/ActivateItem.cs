using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The server's answer to activating an item: the rewards, parts such as "item:12x3", "mineral:500", "gas:500" or "starbux:5" joined by '|'.
    /// </summary>
    [Serializable]
    public class ActivateItem : PSObject
    {
        [XmlAttribute]
        public string result { get; set; }
    }
}
