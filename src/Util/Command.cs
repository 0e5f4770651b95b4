using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// A battle command: at Frame, actor does CommandType to target (with Parameter or ItemDesignId).
    /// Manual commands are sent to the server as their Description; a replay reads them back as &lt;Command .../&gt;.
    /// </summary>
    [Serializable]
    public class Command : PSObject
    {
        [XmlAttribute]
        public int Index { get; set; }

        [XmlAttribute]
        public BattleCommandType CommandType { get; set; }

        [XmlAttribute]
        public int Frame { get; set; }

        [XmlAttribute]
        public int Parameter { get; set; }

        [XmlAttribute]
        public int ItemDesignId { get; set; }

        [XmlIgnore]
        public GameEntity actor;

        [XmlIgnore]
        public GameEntity target;

        [XmlIgnore]
        public bool manual;

        /// <summary>
        /// The command as the server reads it, its actor and target given by their room, character or ship id.
        /// </summary>
        [XmlIgnore]
        public string Description
        {
            get
            {
                return string.Format("<Command Index=\"{0}\" CommandType=\"{1}\" Frame=\"{2}\" ActorId=\"{3}\" TargetId=\"{4}\" Parameter=\"{5}\" ItemDesignId=\"{6}\" />",
                    Index, CommandType, Frame, EntityId(actor), EntityId(target), Parameter, ItemDesignId);
            }
        }

        private static int EntityId(GameEntity entity)
        {
            if (entity is RoomEntity)
            {
                return ((RoomEntity)entity).room.RoomId;
            }
            if (entity is CharacterEntity)
            {
                return ((CharacterEntity)entity).Character.CharacterId;
            }
            if (entity is ShipEntity)
            {
                return ((ShipEntity)entity).ship.ShipId;
            }
            return 0;
        }
    }
}
