/*
 * Carries one friend entry read from XML attributes: the friend's user id, name, trophy count and
 * FriendType.
 */
using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    [Serializable]
    public class Friend : PSObject
    {
        [XmlAttribute]
        public int FriendUserId { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int FriendTrophy { get; set; }

        [XmlAttribute]
        public FriendType FriendType { get; set; }
    }
}
