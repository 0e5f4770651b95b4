/*
 * Describes one AI action as a record read by XmlSerializer: each property is filled from the
 * attribute of the same name on an ActionType element.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// An action the AI of a character or a room can take (server: RoomService/ListActionTypes2).
    /// </summary>
    [Serializable]
    public class ActionType : PSObject
    {
        [XmlAttribute]
        public int ActionTypeId { get; set; }

        [XmlAttribute]
        public string ActionTypeKey { get; set; }

        [XmlAttribute]
        public string ActionTypeName { get; set; }

        [XmlAttribute]
        public ActionTypeCategory ActionTypeCategory { get; set; }

        [XmlAttribute]
        public ConditionTypeCategory ConditionTypeCategory { get; set; }

        [XmlAttribute]
        public RoomType RoomType { get; set; }

        [XmlAttribute]
        public bool IsAvailable { get; set; }
    }

    /// <summary>
    /// XmlSerializer reads these enum values by member name, so renaming a member stops existing
    /// XML text from parsing.
    /// </summary>
    public enum ActionTypeCategory
    {
        Target,
        UsePower,
        SetItem,
        UseSpecialPower
    }
}
