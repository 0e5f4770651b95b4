/*
 * Reads one AI condition from XML attributes. XmlSerializer matches the category, key and
 * comparison attribute text to the member names of the enums below.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A condition the AI checks before taking an action (server: RoomService/ListConditionTypes2).
    /// </summary>
    [Serializable]
    public class ConditionType : PSObject
    {
        [XmlAttribute]
        public int ConditionTypeId { get; set; }

        [XmlAttribute]
        public string ConditionTypeName { get; set; }

        [XmlAttribute]
        public ConditionTypeCategory ConditionTypeCategory { get; set; }

        [XmlAttribute]
        public ConditionTypeKey ConditionTypeKey { get; set; }

        [XmlAttribute]
        public ConditionTypeComparison ConditionTypeComparison { get; set; }

        [XmlAttribute]
        public int ConditionTypeParameterValue { get; set; }

        [XmlAttribute]
        public RoomType RoomType { get; set; }
    }

    /// <summary>
    /// An absent attribute leaves each enum property at its first member: None, Count or Equal.
    /// </summary>
    public enum ConditionTypeCategory
    {
        None,
        Self,
        Current,
        YourShip,
        EnemyShip,
        AlliedShip,
        YourRoom,
        EnemyRoom,
        TargetRoom,
        EnemyCraft
    }

    public enum ConditionTypeKey
    {
        Count,
        Hp,
        Shield,
        FriendlyCount,
        EnemyCount
    }

    /// <summary>
    /// Member order fixes the numeric values, from 0 for Equal up to 8 for EqualPercentage, and
    /// these values matter to any code that casts them to int.
    /// </summary>
    public enum ConditionTypeComparison
    {
        Equal,
        NotEqual,
        Higher,
        Lower,
        HigherPercentage,
        LowerPercentage,
        HigherOrEqualPercentage,
        LowerOrEqualPercentage,
        EqualPercentage
    }
}
