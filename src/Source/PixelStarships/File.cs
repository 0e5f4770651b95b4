using System;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// An asset file on the server (an image or a sound): its id, its name in storage, when it last changed and which scene needs it.
    /// </summary>
    [Serializable]
    public class File : PSObject
    {
        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public string AwsFilename { get; set; }

        [XmlAttribute]
        public DateTime DateUpdated { get; set; }

        [XmlAttribute]
        public FileDownloadCategory FileDownloadCategory { get; set; }
    }
}
