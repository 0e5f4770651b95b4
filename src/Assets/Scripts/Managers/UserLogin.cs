using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// The session the server hands out at login: the access token every later call carries, and the user it belongs to.
    /// </summary>
    [Serializable]
    public class UserLogin : PSObject
    {
        [XmlAttribute]
        public string accessToken { get; set; }

        [XmlAttribute]
        public int UserId { get; set; }
    }
}
