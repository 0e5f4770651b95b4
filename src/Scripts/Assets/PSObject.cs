using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace PixelStarships
{
    /// <summary>
    /// Base of the game's records that come from the server's XML: Deserialize reads one XML element
    /// (its attributes are the record's [XmlAttribute] properties) into the record.
    /// </summary>
    [Serializable]
    public class PSObject
    {
        public delegate void GenericDelegate();

        static readonly Dictionary<string, XmlSerializer> serializers = new Dictionary<string, XmlSerializer>();

        public static T Deserialize<T>(string xml)
        {
            string elementName;
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                // Reads the root element name first, so a record parses whatever its element is
                // called.
                reader.MoveToContent();
                elementName = reader.Name;
            }

            XmlSerializer serializer;
            // A serializer built with a root attribute is not cached by the framework. Each one is
            // kept per type and element name instead of being built on every call.
            string key = typeof(T).FullName + "/" + elementName;
            // Locked because this may be called from more than one thread.
            lock (serializers)
            {
                if (!serializers.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(elementName));
                    serializers[key] = serializer;
                }
            }
            using (StringReader text = new StringReader(xml))
                return (T)serializer.Deserialize(text);
        }
    }
}
