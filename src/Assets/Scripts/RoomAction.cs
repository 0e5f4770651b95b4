/*
 * One row of a room's AI rules, read from XML attributes; ActionType and ConditionType turn the
 * stored ids into objects through AIManager and cache them.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// One line of a room's AI: when the ConditionType holds, take the ActionType.
    /// </summary>
    [Serializable]
    public class RoomAction : PSObject
    {
        private ActionType _actionType;
        private ConditionType _conditionType;

        [XmlAttribute]
        public int RoomActionId { get; set; }

        [XmlAttribute]
        public int RoomId { get; set; }

        [XmlAttribute]
        public int RoomActionIndex { get; set; }

        [XmlAttribute]
        public int ActionTypeId { get; set; }

        [XmlAttribute]
        public int ConditionTypeId { get; set; }

        [XmlIgnore]
        public ActionType ActionType
        {
            get
            {
                // Looks up again when nothing is cached or the cached type's id differs from
                // ActionTypeId, so changing the id is enough to switch the type; a null lookup
                // result is retried on the next read.
                if (_actionType == null || _actionType.ActionTypeId != ActionTypeId)
                {
                    _actionType = SingletonManager<AIManager>.Instance.GetActionTypeByID(ActionTypeId);
                }
                return _actionType;
            }
            // A value set here survives only while its id matches ActionTypeId, and the next get
            // replaces it otherwise; ConditionType below follows the same rules.
            set { _actionType = value; }
        }

        [XmlIgnore]
        public ConditionType ConditionType
        {
            get
            {
                if (_conditionType == null || _conditionType.ConditionTypeId != ConditionTypeId)
                {
                    _conditionType = SingletonManager<AIManager>.Instance.GetConditionTypeByID(ConditionTypeId);
                }
                return _conditionType;
            }
            set { _conditionType = value; }
        }
    }
}
