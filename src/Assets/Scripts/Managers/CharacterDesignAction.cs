using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// One line of the built-in AI of a character design (e.g. androids): when the condition holds, take the action.
    /// </summary>
    [Serializable]
    public class CharacterDesignAction : PSObject
    {
        [XmlAttribute]
        public int CharacterDesignId { get; set; }

        [XmlAttribute]
        public int CharacterDesignActionIndex { get; set; }

        [XmlAttribute]
        public int ActionTypeId { get; set; }

        [XmlAttribute]
        public int ConditionTypeId { get; set; }
    }
}
